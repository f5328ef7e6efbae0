/*
 * Browses a Dropbox account one folder at a time and queues the chosen files for download. On
 * navigation the page shows the passcode overlay if needed, builds a DropNetClient from the stored
 * user token and secret, and loads the metadata of currentPath. LoadMetaData locks the list and
 * buttons and starts an async request. ProcessMetaData, its callback, records the returned path,
 * lists the supported entries and unlocks the controls. Tapping a folder loads that folder, and
 * tapping a file appends a DownloadTask to the shared Downloader. The parent, home and refresh
 * images each reload metadata relative to currentPath.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using DropNet;
using DropNet.Models;
using RestSharp;
using TXTReader.Reader;
using Tomers.Phone.Controls;
using TXTReader.Resources;
using TXTReader.Controls;

namespace TXTReader.Dropbox
{
    public partial class BookDownloadPage : PhoneApplicationPage
    {
        /// <summary>
        /// The root path has no parent, so whenever currentPath equals it, EnableButtons gets false
        /// and the parent and home images stay dimmed.
        /// </summary>
        private const string DROPBOX_HOME_PATH = "/";
        /// <summary>
        /// Only a successful response changes this, so after a failed load it still names the last
        /// folder that loaded.
        /// </summary>
        private string currentPath = DROPBOX_HOME_PATH;
        /// <summary>
        /// A new client is built on every navigation to the page, so a token saved in the meantime
        /// is picked up.
        /// </summary>
        private DropNetClient client = null;

        public BookDownloadPage()
        {
            InitializeComponent();
            Microsoft.Phone.Controls.TiltEffect.SetIsTiltEnabled(this, true);
            // Adding TiltGrid lets elements of that type get the tilt effect as well.
            Microsoft.Phone.Controls.TiltEffect.TiltableItems.Add(typeof(TiltGrid));
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The overlay appears only when a passcode is set and the app instance is not yet
            // marked authorized.
            if (SettingHelper.IsPasscodeOn() && !(Application.Current as App).IsAuthorized)
            {
                PasscodeControl.Visibility = Visibility.Visible;
                PasscodeControl.IsEnabled = true;
            }

            TxtReaderUtilities.ReadBackground(LayoutRoot, "/Images/NormalBackground.png");

            client = new DropNetClient(DropboxHelper.API_KEY, DropboxHelper.API_SECRET,
                (string)SettingHelper.GetSetting(SettingHelper.SETTING_USER_TOKEN),
                (string)SettingHelper.GetSetting(SettingHelper.SETTING_USER_SECRET));
            // This reloads currentPath rather than the root, so coming back to the same page
            // instance shows the folder it last showed.
            LoadMetaData(currentPath);
        }

        private void LoadMetaData(string path)
        {
            ProgressTextBlock.Text = AppResources.Dropbox_Loading;
            ProgressPanel.Visibility = Visibility.Visible;
            MetaDataListBox.IsEnabled = false;
            // The buttons stay off until ProcessMetaData decides from the path that comes back.
            EnableButtons(false);
            client.GetMetaDataAsync(path, ProcessMetaData);
        }

        private void ProcessMetaData(RestResponse<MetaData> response)
        {
            // A null response, an error status, missing data or missing contents all count as
            // failure, and in that case the list keeps its old items.
            if (response != null && response.ResponseStatus != ResponseStatus.Error
                && response.Data != null && response.Data.Contents != null)
            {
                currentPath = response.Data.Path;
                // Only entries that pass IsSupportedMetaData are listed, and ToList builds the
                // list once.
                MetaDataListBox.ItemsSource = response.Data.Contents.Where(TxtReaderUtilities.IsSupportedMetaData).ToList();
            }
            else
            {
                // The OK command's action does nothing.
                NotificationBoxCommand okCommand = new NotificationBoxCommand(AppResources.Dropbox_OK, () => { return; });

                NotificationBox.Show(
                    AppResources.Dropbox_LoadingFailure,
                    AppResources.Dropbox_LoadingFailureDesc,
                    okCommand);
            }
            // This runs on both branches, so a response never leaves the page locked.
            MetaDataListBox.IsEnabled = true;
            ProgressPanel.Visibility = Visibility.Collapsed;
            // For example, at "/" both images stay dimmed, while in "/Books" they are enabled.
            EnableButtons(currentPath != DROPBOX_HOME_PATH);
        }

        private void EnableButtons(bool enabled)
        {
            // An opacity of 0.3 dims the image, and turning off hit testing stops it from taking
            // taps.
            ParentFolderImage.Opacity = enabled ? 1 : 0.3;
            ParentFolderImage.IsHitTestVisible = enabled;
            HomeImage.Opacity = enabled ? 1 : 0.3;
            HomeImage.IsHitTestVisible = enabled;
        }

        #region Control Handler
        private void MetaDataListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MetaData metaData = MetaDataListBox.SelectedItem as MetaData;
            if (metaData == null)
            {
                return;
            }
            // Clearing the selection lets the same item be tapped again. The handler then runs
            // again with SelectedItem null and returns at the check above.
            MetaDataListBox.SelectedIndex = -1;

            if (metaData.Is_Dir)
            {
                LoadMetaData(metaData.Path);
            }
            else
            {
                DownloadTask task = new DownloadTask();
                task.DownloadTaskType = DownloadTaskTypeEnum.Dropbox;
                task.DownloadPath = metaData.Path;
                // For example, "Tale.txt" gives the title "Tale".
                task.Title = System.IO.Path.GetFileNameWithoutExtension(metaData.Name);

                Downloader downloader = Downloader.Singleton;
                downloader.AppendTask(task);
            }
        }

        private void ParentFolderImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Trace: "/Books/Novels" gives "/Books", and "/Books" gives "", which the next line
            // turns into "/".
            string parentPath = currentPath.Substring(0, currentPath.LastIndexOf('/'));
            LoadMetaData(parentPath.Length > 0 ? parentPath : DROPBOX_HOME_PATH);
        }

        private void HomeImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            LoadMetaData(DROPBOX_HOME_PATH);
        }

        private void RefreshImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            LoadMetaData(currentPath);
        }
        #endregion
    }
}
