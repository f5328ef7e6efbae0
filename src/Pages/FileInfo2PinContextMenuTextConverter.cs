/*
 * Picks the pin or unpin label for a file's context menu by checking whether an active Start tile
 * already opens that file. It builds the book's navigation URI from the file's real path, then
 * scans the active tiles for one whose URI contains it.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Microsoft.Phone.Shell;
using TXTReader.Model;
using TXTReader.Reader;
using TXTReader.Resources;

namespace TXTReader.Pages
{
    public class FileInfo2PinContextMenuTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var fileInformation = (FileInformation)value;
            string uri = MainPage.GetBookNavigationUri(FileHelper.GetRealFilePath(fileInformation.Name), true);
            ShellTile currentTile = null;
            foreach (ShellTile tile in ShellTile.ActiveTiles)
            {
                // A substring match, so any tile URI that merely contains this one also counts as
                // pinned.
                if (tile.NavigationUri.ToString().Contains(uri))
                {
                    currentTile = tile;
                    break;
                }
            }
            if (currentTile == null)
                return AppResources.Main_PinToStart;
            return AppResources.Main_UnpinFromStart;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
