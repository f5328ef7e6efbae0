/*
 * Picks the icon brush for a Dropbox metadata item in a binding. Folders get the folder icon, text
 * and EPUB files get the book icon, and any other file gets the unknown icon.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Globalization;
using Microsoft.Phone.Shell;
using TXTReader.Reader;

using DropNet.Models;
using DropNet;

namespace TXTReader.Pages
{
    public class DropboxMetadata2ImageConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a MetaData, because a null or any other type leaves metaData null
            // before Is_Dir is read.
            var metaData = value as MetaData;
            var imageBrush = new ImageBrush();
            // Directories are tested first, so a folder keeps the folder icon even if FileHelper
            // would treat its name as a book.
            if (metaData.Is_Dir)
            {
                imageBrush.ImageSource = new BitmapImage(new Uri("/Images/icon.folder.128.png", UriKind.Relative));
            }
            else
            {
                if (FileHelper.isTxtFile(metaData.Name))
                {
                    imageBrush.ImageSource = new BitmapImage(new Uri("/Images/icon.book.128.png", UriKind.Relative));
                }
                else if (FileHelper.isEpubFile(metaData.Name))
                {
                    imageBrush.ImageSource = new BitmapImage(new Uri("/Images/icon.book.128.png", UriKind.Relative));
                }
                else
                {
                    imageBrush.ImageSource = new BitmapImage(new Uri("/Images/icon.unknown.128.png", UriKind.Relative));
                }
            }
            return imageBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back is not supported, so any binding that uses this converter must be
            // one-way.
            throw new NotSupportedException();
        }
    }
}
