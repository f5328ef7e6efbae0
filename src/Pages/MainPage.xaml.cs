/*
 * Runs the app's main panorama page, which the reader starts from and returns to. On each arrival
 * it applies the passcode overlay, opens a book named by a pinned-tile shortcut or reopens the
 * last book read, fills up to four recent-book tiles and reloads the library list when asked. The
 * static ShouldLoadLib flag in SettingHelper links the steps: OpenToRead sets it before leaving,
 * so the next arrival reloads the list, and other reloads clear it first. The App object holds
 * shared state: authorization, whether the shortcut was handled, and a cached thumbnail of the
 * latest book. The page subscribes to the downloader's FileDownloaded event while shown and
 * unsubscribes on leaving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using TXTReader.Controls;
using TXTReader.Dropbox;
using TXTReader.Model;
using TXTReader.Reader;
using TXTReader.Resources;
using Tomers.Phone.Controls;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Resources;
using System.Reflection;
using System.ComponentModel;
using System.Windows.Data;
using TXTReader.Pages;

namespace TXTReader.Pages
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Key of a launch counter for the "new" badge; the app version is part of the key, so each
        /// version starts a fresh count.
        /// </summary>
        private static string SettingNewForCurrentVersion = "SettingNewForVersion" + TxtReaderUtilities.GetAppVersion();

        /// <summary>
        /// Sorted view over the library collection. It stays null until LoadFiles gets a non-null
        /// collection, and the sort helpers need it to be set.
        /// </summary>
        private CollectionViewSource FileViewSource
        {
            get;
            set;
        }

        /// <summary>
        /// Backing collection of the library list; deleting a book removes it here, and the view
        /// and list update from that.
        /// </summary>
        private ObservableCollection<FileInformation> fileinfos;

        Color rectangleColor;

        /// <summary>
        /// True while a list item's context menu is open; used so the long press that opens the
        /// menu does not also open the book, and so Back does not ask to exit.
        /// </summary>
        private bool isContextMenuLoaded;

        /// <summary>
        /// When true, the next selection change in the library list is cleared and ignored instead
        /// of opening a book; LoadFiles sets it each time it rebinds the list.
        /// </summary>
        private bool isFirstSelection;

        /// <summary>
        /// Book chosen for renaming; set by the Rename menu item and cleared when the rename panel
        /// is cancelled.
        /// </summary>
        private FileInformation renameFileInfo;

        /// <summary>
        /// True when this arrival came from a pinned-tile shortcut, so UpdateRecentPage does not
        /// also auto-open the last read book.
        /// </summary>
        private bool isShortcut;

        public MainPage()
        {
            rectangleColor = Colors.Red;
            isFirstSelection = true;

            InitializeComponent();
            // Enables the tilt press effect on the page and adds TiltGrid to the element types
            // that tilt.
            TiltEffect.SetIsTiltEnabled(this, true);
            TiltEffect.TiltableItems.Add(typeof(TiltGrid));

            // Help screens in the order the intro viewer shows them.
            DemoImageViewer.ImageUriList = new LinkedList<Uri>();
            DemoImageViewer.ImageUriList.AddLast(new Uri("/Images/help.launching.1.png", UriKind.Relative));
            DemoImageViewer.ImageUriList.AddLast(new Uri("/Images/help.launching.2.png", UriKind.Relative));
            DemoImageViewer.ImageUriList.AddLast(new Uri("/Images/help.launching.3.png", UriKind.Relative));
            DemoImageViewer.ImageUriList.AddLast(new Uri("/Images/help.launching.4.png", UriKind.Relative));
            DemoImageViewer.ImageUriList.AddLast(new Uri("/Images/help.launching.5.png", UriKind.Relative));
            DemoImageViewer.ImageUriList.AddLast(new Uri("/Images/help.launching.6.png", UriKind.Relative));
            DemoImageViewer.ImageUriList.AddLast(new Uri("/Images/help.launching.7.png", UriKind.Relative));
            // The panorama background is read in once the page has loaded.
            Loaded += new RoutedEventHandler((object sender, RoutedEventArgs e) =>
                {
                    TxtReaderUtilities.ReadBackground(Panorama, "/Images/PanoramaBackground.png");
                });
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Shows the passcode overlay whenever a passcode is set and this app run has not been
            // authorized yet; the buttons below check this overlay's visibility.
            if (SettingHelper.IsPasscodeOn() && !((App)Application.Current).IsAuthorized)
            {
                PasscodeControl.Visibility = System.Windows.Visibility.Visible;
                PasscodeControl.IsEnabled = true;
            }

            UpdateFullscreenImagePage();
            TxtReaderUtilities.DownloadAppConfiguration();

            string path = "";
            // A pinned tile opens this page with a shortcut query. The App flag makes sure it is
            // handled only once, because coming back from the reading page shows the same query
            // again, and without the flag the same book would reopen.
            if (NavigationContext.QueryString.TryGetValue("shortcut", out path) && !((App)Application.Current).ShortcutWentThrough)
            {
                ((App)Application.Current).ShortcutWentThrough = true;
                isShortcut = true;
                // Taps are blocked and a loading panel shown, because the page is about to
                // navigate to the reading page.
                LayoutRoot.IsHitTestVisible = false;
                ShowLoadingProgress();
                OpenToRead(path);
            }
            else
            {
                isShortcut = false;

                // When the last book will be reopened, the page is locked the same way; the
                // navigation itself happens later, in UpdateRecentPage, once the recent path is
                // known.
                if (ShouldLoadLastRead())
                {
                    LayoutRoot.IsHitTestVisible = false;
                    ShowLoadingProgress();
                }
                else
                {
                    LayoutRoot.IsHitTestVisible = true;
                    HideProgress();
                }
            }

            // The stored count is missing before the first save for this version. The badge shows
            // while the count is at most 20, and each showing adds one. For example, starting from
            // nothing, counts 0 to 20 each show it, the count is saved as 21, and later arrivals
            // skip this block, so the badge is shown on 21 arrivals.
            object obj = SettingHelper.GetSetting(SettingNewForCurrentVersion);
            int count = 0;
            if (obj == null)
            {
                count = 0;
            }
            else
            {
                count = (int)obj;
            }

            if (count <= 20)
            {
                NewTextBlock.Visibility = System.Windows.Visibility.Visible;
                count++;
                SettingHelper.SaveSetting(SettingNewForCurrentVersion, count);
            }

            UpdateMenuPage();
            UpdateRecentPage();
            // Set by OpenToRead before leaving. It is cleared here before reloading so the list
            // loads once per return.
            if (SettingHelper.ShouldLoadLib)
            {
                SettingHelper.ShouldLoadLib = false;
                LoadFiles();
            }

            // Paired with the removal in OnNavigatedFrom, so the handler runs only while this page
            // is shown and is not added twice after repeated visits.
            Downloader.Singleton.FileDownloaded += OnFileDownloaded;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            Downloader.Singleton.FileDownloaded -= OnFileDownloaded;
        }

        private void ShowProgress(string message)
        {
            ProgressTextBlock.Text = message;
            ProgressPanel.Visibility = System.Windows.Visibility.Visible;
        }

        private void ShowLoadingProgress()
        {
            ShowProgress(AppResources.Main_Loading);
        }

        private void HideProgress()
        {
            ProgressPanel.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds the library list: gets all file infos, wraps them in a new view, applies the
        /// saved sort and binds the list. If the helper returns null, the list keeps its previous
        /// source.
        /// </summary>
        private void LoadFiles()
        {
            fileinfos = FileHelper.GetAllFileInfos();

            if (fileinfos != null)
            {
                FileViewSource = new CollectionViewSource();
                FileViewSource.Source = fileinfos;

                // Any saved sort type other than title ascending falls back to newest first.
                if (SettingHelper.GetFileSortingType() == FileSortingTypeEnum.SortByTitleAsc)
                {
                    SortByTitle();
                }
                else
                {
                    SortByTime();
                }

                // Set again before binding, so the selection change raised by binding the new view
                // is ignored and does not open a book.
                isFirstSelection = true;
                FileListBox.ItemsSource = FileViewSource.View;
            }
        }

        /// <summary>
        /// Reloads the list when a download finishes, so the new book appears at once; the flag is
        /// cleared because the list is now current.
        /// </summary>
        private void OnFileDownloaded(object sender, EventArgs e)
        {
            SettingHelper.ShouldLoadLib = false;
            LoadFiles();
        }

        /// <summary>
        /// First-launch setup: clears the first-launch flag, shows the help screens with a
        /// reminder, and adds a sample book if the library is empty.
        /// </summary>
        private void UpdateFullscreenImagePage()
        {
            // Start page
            if (SettingHelper.IsFirstTimeLaunch())
            {
                SettingHelper.SetIsFirstTimeLaunch(false);
                DemoImageViewer.ShouldRemind = true;
                ShowIntroduction();

                // Builds the sample book from the "SampleFile" string in the app's resources,
                // under a localized file name. It is only created when no file with that name
                // exists and the resource text is not empty.
                if (!FileHelper.AnyBookAvailable())
                {
                    // Create Sample file
                    string filename = AppResources.Main_PriceAndPrejudiceFileName;
                    Assembly main = this.GetType().Assembly;
                    ResourceManager localResourceManager = new ResourceManager("TXTReader.Resources.Resources", main);
                    string sampleText = localResourceManager.GetString("SampleFile");

                    if (!FileHelper.FileExists(filename) && !String.IsNullOrEmpty(sampleText))
                    {
                        FileHelper.CreateFile(filename, sampleText);
                        // The file is written before the reader opens it. Auto-format is switched
                        // on, and the path is put first in the recent list so it shows in the
                        // first recent tile, before the reader is closed.
                        TxtReader reader = new TxtReader(FileHelper.GetRealFilePath(filename));
                        reader.BookInfo.AutoFormat = AutoFormatState.ON;

                        SettingHelper.AddFirstInRecentList(reader.BookInfo.Path);
                        reader.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Fills the four recent-book tiles from the stored recent list in order.
        /// FindFirstValidNode moves from a node to the first entry it accepts, or to null. Each
        /// tile takes the next accepted entry, and once none are left every remaining tile is
        /// collapsed.
        /// </summary>
        private void UpdateRecentPage()
        {
            LinkedList<String> recentPaths = SettingHelper.GetRecentList();

            if (recentPaths != null)
            {

                // update most recent read
                LinkedListNode<String> node = recentPaths.First;
                node = TxtReaderUtilities.FindFirstValidNode(node);
                if (node != null)
                {
                    string path = node.Value;
                    string title;

                    // The title comes from the BookInfo stored under the book's path; for a book
                    // never opened, so with no stored info, it comes from the path itself.
                    BookInfo info = SettingHelper.GetSetting(path) as BookInfo;
                    if (info == null)
                    {
                        title = TxtReaderUtilities.GetBookTitle(path);
                    }
                    else
                    {
                        title = TxtReaderUtilities.GetBookTitle(info);
                    }

                    // The preview text is taken from the App cache when present; otherwise it is
                    // read from the book. DeleteContextMenu_Click clears the cache, so a deleted
                    // book's text is not shown.
                    string content = ((App)Application.Current).MostRecentThumnail;
                    if (content == null)
                    {
                        var reader = new TxtReader(path);
                        content = reader.ReadThumnail();
                        reader.Close();
                    }

                    if (content != null)
                    {
                        // Flattens the preview to one line. Line breaks, tabs and form feeds
                        // become spaces, runs of spaces collapse to one, and ideographic spaces
                        // are removed. For example, " Ch 1\r\n\tIt was" trims to "Ch 1\r\n\tIt
                        // was", then becomes "Ch 1   It was", then "Ch 1 It was".
                        content = content.Trim();
                        content = Regex.Replace(content, @"\r|\n|\t|\x0C", " ");
                        content = Regex.Replace(content, @"( )+", " ");
                        content = Regex.Replace(content, @"　", "");
                    }

                    // Auto-reopening happens here because the most recent valid path is first
                    // known at this point. It is skipped for shortcut arrivals, which already
                    // navigated to their own book. The method does not return afterwards, so the
                    // tiles below are still filled.
                    if (!isShortcut)
                    {
                        if (ShouldLoadLastRead())
                        {
                            OpenToRead(path);
                        }
                    }

                    // The hidden path text block keeps the path that the tile's click handler
                    // opens.
                    Recent1Path.Text = path;
                    Recent1Title.Text = title;
                    Recent1Content.Text = content;
                    Recent1Button.Visibility = System.Windows.Visibility.Visible;
                    node = node.Next;
                    node = TxtReaderUtilities.FindFirstValidNode(node);
                }
                else
                {
                    Recent1Button.Visibility = System.Windows.Visibility.Collapsed;
                }

                // update recent book 2
                if (node != null)
                {
                    string path = node.Value;
                    string title;
                    BookInfo info = SettingHelper.GetSetting(path) as BookInfo;

                    if (info == null)
                    {
                        title = TxtReaderUtilities.GetBookTitle(path);
                    }
                    else
                    {
                        title = TxtReaderUtilities.GetBookTitle(info);
                    }

                    Recent2Title.Text = title;
                    Recent2Path.Text = path;
                    Recent2Button.Visibility = System.Windows.Visibility.Visible;
                    node = node.Next;
                    node = TxtReaderUtilities.FindFirstValidNode(node);

                }
                else
                {
                    Recent2Button.Visibility = System.Windows.Visibility.Collapsed;
                }

                // update recent book 3
                if (node != null)
                {
                    string path = node.Value;
                    string title;

                    BookInfo info = SettingHelper.GetSetting(path) as BookInfo;
                    if (info == null)
                    {
                        title = TxtReaderUtilities.GetBookTitle(path);
                    }
                    else
                    {
                        title = TxtReaderUtilities.GetBookTitle(info);
                    }

                    Recent3Title.Text = title;
                    Recent3Path.Text = path;
                    Recent3Button.Visibility = System.Windows.Visibility.Visible;
                    node = node.Next;
                    node = TxtReaderUtilities.FindFirstValidNode(node);
                }
                else
                {
                    Recent3Button.Visibility = System.Windows.Visibility.Collapsed;
                }

                // update recent book 4
                if (node != null)
                {
                    string path = node.Value;
                    string title;

                    BookInfo info = SettingHelper.GetSetting(path) as BookInfo;
                    if (info == null)
                    {
                        title = TxtReaderUtilities.GetBookTitle(path);
                    }
                    else
                    {
                        title = TxtReaderUtilities.GetBookTitle(info);
                    }

                    Recent4Title.Text = title;
                    Recent4Path.Text = path;
                    Recent4Button.Visibility = System.Windows.Visibility.Visible;
                    node = node.Next;
                    node = TxtReaderUtilities.FindFirstValidNode(node);
                }
                else
                {
                    Recent4Button.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// The last book is reopened only when no passcode is pending (no passcode set, or this run
        /// already authorized), auto-load is on, and the settings record that reading was in
        /// progress last time.
        /// </summary>
        private bool ShouldLoadLastRead()
        {
            return (!SettingHelper.IsPasscodeOn() || ((App)Application.Current).IsAuthorized) && SettingHelper.IsAutoLoadOn() && SettingHelper.IsLastTimeReading();
        }

        /// <summary>
        /// The upgrade button is shown only in the trial version.
        /// </summary>
        private void UpdateMenuPage()
        {
            if (TxtReaderUtilities.IsTrial())
            {
                UpgradeButton.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                UpgradeButton.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Plays a one-off half-second spin of the element about its vertical axis, from 0 to 360
        /// degrees, as tap feedback. A PlaneProjection is added when the element has none, because
        /// the animation targets that projection's RotationY. The storyboard is not kept, so
        /// callers can navigate away right after starting it.
        /// </summary>
        void SwirlControl(UIElement control)
        {
            var animationKeyFrame0 = new EasingDoubleKeyFrame();
            animationKeyFrame0.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0));
            animationKeyFrame0.Value = 0.0;

            var animationKeyFrame1 = new EasingDoubleKeyFrame();
            animationKeyFrame1.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5));
            animationKeyFrame1.Value = 360.0;

            var rotationAnimation = new DoubleAnimationUsingKeyFrames();
            rotationAnimation.KeyFrames.Add(animationKeyFrame0);
            rotationAnimation.KeyFrames.Add(animationKeyFrame1);

            if (control.Projection == null)
            {
                control.Projection = new PlaneProjection();
            }

            Storyboard.SetTarget(rotationAnimation, control.Projection);
            Storyboard.SetTargetProperty(rotationAnimation, new PropertyPath(PlaneProjection.RotationYProperty));

            var storyboard = new Storyboard();
            storyboard.Children.Add(rotationAnimation);
            storyboard.Begin();
        }

        private void TitleListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The first change after a rebind is not treated as a user tap. Clearing the selection
            // here raises the event again while the flag is still true, and that nested call only
            // clears it again and returns.
            if (isFirstSelection)
            {
                FileListBox.SelectedItem = null;
                isFirstSelection = false;
                return;
            }

            if (sender is ListBox)
            {
                var listbox = (sender as ListBox);

                if (listbox.SelectedItem != null)
                {
                    // A long press that opens the context menu also selects the item; that
                    // selection is cleared so the book does not open under the menu.
                    if (isContextMenuLoaded)
                    {
                        listbox.SelectedItem = null;
                        return;
                    }

                    // The container may be null if the item has no generated container; in that
                    // case the icon spin is skipped but the book still opens.
                    ListBoxItem item = (ListBoxItem)listbox.ItemContainerGenerator.ContainerFromItem(listbox.SelectedItem);

                    if (item != null)
                    {
                        Image image = TxtReaderUtilities.FindFirstElementInVisualTree<Image>(item);
                        if (image != null)
                        {
                            SwirlControl(image);
                        }
                    }

                    FileInformation info = listbox.SelectedItem as FileInformation;

                    // Only text and EPUB files are opened; selecting any other file type does
                    // nothing.
                    if (FileHelper.isTxtFile(info.Name) || FileHelper.isEpubFile(info.Name))
                    {
                        OpenToRead(FileHelper.GetRealFilePath(info.Name));
                    }
                }
            }
        }

        private void OpenToRead(string path)
        {
            // Tells the next arrival on this page to reload the library, since reading can change
            // the book's stored info.
            SettingHelper.ShouldLoadLib = true;
            this.NavigationService.Navigate(new Uri(GetBookNavigationUri(path, false), UriKind.Relative));
        }

        /// <summary>
        /// Builds the page URI for a book path. Shortcut URIs lead back to this page with a
        /// shortcut query, so a pinned tile still goes through the passcode check, while normal
        /// URIs go straight to the reading page. The path is escaped, for example "/b/a b.txt"
        /// becomes "%2Fb%2Fa%20b.txt".
        /// </summary>
        public static string GetBookNavigationUri(string path, bool isShortcut)
        {
            if (isShortcut)
            {
                return string.Format("/Pages/MainPage.xaml?shortcut={0}", Uri.EscapeDataString(path));
            }
            else
            {
                return string.Format("/Pages/TxtReadPage.xaml?path={0}",Uri.EscapeDataString(path));
            }
        }

        private void ContextMenu_Loaded(object sender, RoutedEventArgs e)
        {
            isContextMenuLoaded = true;
        }

        private void ContextMenu_Unloaded(object sender, RoutedEventArgs e)
        {
            isContextMenuLoaded = false;
        }

        /// <summary>
        /// Toggles a pinned Start tile for the book. A tile whose navigation URI contains this
        /// book's shortcut URI is removed; otherwise a new tile is created.
        /// </summary>
        private void PinContextMenu_Click(object sender, RoutedEventArgs e)
        {
            FileInformation info = (sender as MenuItem).DataContext as FileInformation;

            if (info != null)
            {
                string url = GetBookNavigationUri(FileHelper.GetRealFilePath(info.Name), true);

                ShellTile tileToRemove = null;
                foreach (ShellTile tile in ShellTile.ActiveTiles)
                {
                    if (tile.NavigationUri.ToString().Contains(url))
                    {
                        tileToRemove = tile;
                        break;
                    }
                }

                // Pin
                if (tileToRemove == null)
                {
                    Uri backgroundImage = null;
                    // With no cover, the app logo is used. Otherwise the cover is copied into
                    // Shared/ShellContent in isolated storage, because tile images loaded with an
                    // isostore URI must be in that folder.
                    if (info.BookInfo == null || string.IsNullOrWhiteSpace(info.BookInfo.CoverImageUri))
                    {
                        backgroundImage = new Uri("Images/icon.logo.png", UriKind.Relative);
                    }
                    else
                    {
                        string imageUri = info.BookInfo.CoverImageUri;
                        // For example, book "novel.epub" with cover "covers/novel.100.png" gives
                        // the tile image "Shared/ShellContent/secTile_novel.png".
                        string tileImageUri = @"Shared/ShellContent/secTile_" + Path.GetFileNameWithoutExtension(info.Name) + Path.GetExtension(imageUri);

                        using (var isoStore = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            if (!isoStore.DirectoryExists(@"Shared\ShellContent"))
                            {
                                isoStore.CreateDirectory(@"Shared\ShellContent");
                            }

                            // A cover path whose name ends in ".100" before its extension is
                            // swapped for the same path without that part, when that file exists.
                            // For example, "covers/novel.100.png" becomes "covers/novel.png"; if
                            // that file is missing, the ".100" file is copied.
                            if (imageUri.Contains(".100"))
                            {
                                string extension = Path.GetExtension(imageUri);

                                if (!string.IsNullOrWhiteSpace(extension))
                                {
                                    string uriWithoutExtension = imageUri.Substring(0, imageUri.Length - extension.Length);

                                    if (uriWithoutExtension.EndsWith(".100"))
                                    {
                                        string originalImageUri = uriWithoutExtension.Substring(0, uriWithoutExtension.Length - 4) + extension;
                                        if (isoStore.FileExists(originalImageUri))
                                        {
                                            imageUri = originalImageUri;
                                        }
                                    }
                                }
                            }

                            using (var source = isoStore.OpenFile(imageUri, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                            {
                                byte[] buffer = new byte[source.Length];
                                source.Read(buffer, 0, buffer.Length);
                                // Create mode overwrites an image left by an earlier pin of the
                                // same book.
                                using (var tileImage = isoStore.OpenFile(tileImageUri, System.IO.FileMode.Create))
                                {
                                    tileImage.Write(buffer, 0, buffer.Length);
                                }
                            }
                        }

                        backgroundImage = new Uri("isostore:/" + tileImageUri, UriKind.Absolute);
                    }

                    StandardTileData data = new StandardTileData
                    {
                        BackgroundImage = backgroundImage,
                        Title = info.DisplayName,
                        Count = 0
                    };

                    ShellTile.Create(new Uri(url, UriKind.Relative), data);
                }
                else // Unpin
                {
                    // After unpinning, the library is reloaded so the list is rebuilt from current
                    // data.
                    tileToRemove.Delete();
                    SettingHelper.ShouldLoadLib = false;
                    LoadFiles();
                }
            }
        }

        /// <summary>
        /// Starts a rename: remembers the book, puts its current display name in the text box and
        /// slides in the rename panel.
        /// </summary>
        private void RenameContextMenu_Click(object sender, RoutedEventArgs e)
        {
            FileInformation info = (sender as MenuItem).DataContext as FileInformation;

            if (info != null)
            {
                renameFileInfo = info;
                BookNameTextBox.Text = info.DisplayName;
                SlideInFileRenamePanel.Begin();
            }
        }

        private void BookNameTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            BookNameTextBox.SelectAll();
        }

        /// <summary>
        /// Enter moves focus off the text box to the Save button, which closes the on-screen
        /// keyboard; it does not save.
        /// </summary>
        private void BookNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SaveBookNameButton.Focus();
            }
        }

        private void SaveBookNameButton_Click(object sender, RoutedEventArgs e)
        {
            // Blank or whitespace-only names are ignored and the panel stays open. Otherwise the
            // trimmed text becomes the book title, and the recent tiles and library list are
            // refreshed to show it.
            if (renameFileInfo != null && !string.IsNullOrWhiteSpace(BookNameTextBox.Text.Trim()))
            {
                renameFileInfo.BookInfo.Title = BookNameTextBox.Text.Trim();
                SlideOutFileRenamePanel.Begin();

                UpdateRecentPage();
                SettingHelper.ShouldLoadLib = false;
                LoadFiles();
            }
        }

        private void CancelBookNameButton_Click(object sender, RoutedEventArgs e)
        {
            renameFileInfo = null;
            SlideOutFileRenamePanel.Begin();
        }

        /// <summary>
        /// Deletes the book file, drops it from the list, its recent-list entry and its stored
        /// settings, and removes its pinned tile if one exists.
        /// </summary>
        private void DeleteContextMenu_Click(object sender, RoutedEventArgs e)
        {
            FileInformation info = (sender as MenuItem).DataContext as FileInformation;

            if (info != null)
            {
                FileHelper.DeleteFile(info.Name);

                if (fileinfos.Contains(info))
                {
                    fileinfos.Remove(info);
                }

                SettingHelper.RemoveFromRecentList(FileHelper.GetRealFilePath(info.Name));
                SettingHelper.RemoveSetting(FileHelper.GetRealFilePath(info.Name));
                ((App)Application.Current).MostRecentThumnail = null;
                UpdateRecentPage();

                string uri = GetBookNavigationUri(FileHelper.GetRealFilePath(info.Name), true);

                ShellTile tileToRemove = null;
                foreach (ShellTile tile in ShellTile.ActiveTiles)
                {
                    if (tile.NavigationUri.ToString().Contains(uri))
                    {
                        tileToRemove = tile;
                        break;
                    }
                }

                if (tileToRemove != null)
                {
                    tileToRemove.Delete();
                }
            }
        }

        /// <summary>
        /// Applies the title sort now and saves it, so LoadFiles uses it next time.
        /// </summary>
        private void SortByTitleButton_Click(object sender, RoutedEventArgs e)
        {
            SortByTitle();

            SettingHelper.SaveSetting(SettingHelper.SETTING_FILE_SORTING_TYPE, FileSortingTypeEnum.SortByTitleAsc);
        }

        /// <summary>
        /// Sorts by display name A to Z. The active sort's button is disabled and dimmed to half
        /// opacity, so only the other sort can be chosen.
        /// </summary>
        private void SortByTitle()
        {
            FileViewSource.SortDescriptions.Clear();
            FileViewSource.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
            SortByTitleButton.IsEnabled = false;
            SortByTitleImage.Opacity = 0.5;
            SortByTimeButton.IsEnabled = true;
            SortByTimeImage.Opacity = 1;
        }

        private void SortByTimeButton_Click(object sender, RoutedEventArgs e)
        {
            SortByTime();

            SettingHelper.SaveSetting(SettingHelper.SETTING_FILE_SORTING_TYPE, FileSortingTypeEnum.SortByDateTimeDesc);
        }

        /// <summary>
        /// Sorts by the display date, newest first, and dims this button instead of the title
        /// button.
        /// </summary>
        private void SortByTime()
        {
            FileViewSource.SortDescriptions.Clear();
            FileViewSource.SortDescriptions.Add(new SortDescription("DateTimeDisplay", ListSortDirection.Descending));
            SortByTitleButton.IsEnabled = true;
            SortByTitleImage.Opacity = 1;
            SortByTimeButton.IsEnabled = false;
            SortByTimeImage.Opacity = 0.5;
        }

        private void Recent1Button_Click(object sender, RoutedEventArgs e)
        {
            // Taps are ignored during first launch, while the passcode overlay is shown, or while
            // the help screens are open. The path comes from the hidden text block filled by
            // UpdateRecentPage.
            if (!SettingHelper.IsFirstTimeLaunch() && PasscodeControl.Visibility == System.Windows.Visibility.Collapsed
                && DemoImageViewer.Visibility == System.Windows.Visibility.Collapsed)
            {
                SwirlControl(Recent1Button);
                OpenToRead(Recent1Path.Text);
            }
        }

        private void Recent2Button_Click(object sender, RoutedEventArgs e)
        {
            if (!SettingHelper.IsFirstTimeLaunch() && PasscodeControl.Visibility == System.Windows.Visibility.Collapsed
                && DemoImageViewer.Visibility == System.Windows.Visibility.Collapsed)
            {
                SwirlControl(Recent2Button);
                OpenToRead(Recent2Path.Text);
            }
        }

        private void Recent3Button_Click(object sender, RoutedEventArgs e)
        {
            if (!SettingHelper.IsFirstTimeLaunch() && PasscodeControl.Visibility == System.Windows.Visibility.Collapsed
                && DemoImageViewer.Visibility == System.Windows.Visibility.Collapsed)
            {
                SwirlControl(Recent3Button);
                OpenToRead(Recent3Path.Text);
            }
        }

        private void Recent4Button_Click(object sender, RoutedEventArgs e)
        {
            if (!SettingHelper.IsFirstTimeLaunch() && PasscodeControl.Visibility == System.Windows.Visibility.Collapsed
                && DemoImageViewer.Visibility == System.Windows.Visibility.Collapsed)
            {
                SwirlControl(Recent4Button);
                OpenToRead(Recent4Path.Text);
            }
        }

        /// <summary>
        /// Ignored while the passcode overlay is up. Without a configured Dropbox account it offers
        /// to go to settings with the login query; choosing No only closes the box.
        /// </summary>
        private void DropboxButton_Click(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            if (PasscodeControl.Visibility == System.Windows.Visibility.Visible)
            {
                return;
            }

            SwirlControl(DropboxImage);

            if (SettingHelper.IsDropboxConfigured())
            {
                this.NavigationService.Navigate(new Uri("/Pages/BookDownloadPage.xaml", UriKind.Relative));
            }
            else
            {
                string title = AppResources.Main_NoAccount;
                string descriptionMessage = AppResources.Main_NoAccountDesc;
                var commandYes = new NotificationBoxCommand(AppResources.Main_Yes, () =>
                {
                    this.NavigationService.Navigate(new Uri("/Pages/SettingsPage.xaml?login=true", UriKind.Relative));
                });
                var commandNo = new NotificationBoxCommand(AppResources.Main_No, () => { });
                NotificationBox.Show(title, descriptionMessage, new[] { commandYes, commandNo });
            }
        }

        private void GutenbergButton_Click(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            if (PasscodeControl.Visibility == System.Windows.Visibility.Visible)
            {
                return;
            }

            SwirlControl(GutenbergImage);
            this.NavigationService.Navigate(new Uri("/Pages/GutenbergDownloadPage.xaml", UriKind.Relative));
        }

        private void FeedbooksButton_Click(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            if (PasscodeControl.Visibility == System.Windows.Visibility.Visible)
            {
                return;
            }

            SwirlControl(FeedbooksImage);
            this.NavigationService.Navigate(new Uri("/Pages/FeedbooksPage.xaml", UriKind.Relative));
        }

        private void WebButton_Click(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            if (PasscodeControl.Visibility == System.Windows.Visibility.Visible)
            {
                return;
            }

            SwirlControl(WebImage);
            this.NavigationService.Navigate(new Uri("/Pages/WebsitePage.xaml", UriKind.Relative));
        }

        private void DownloadingButton_Click(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            if (PasscodeControl.Visibility == System.Windows.Visibility.Visible)
            {
                return;
            }

            SwirlControl(DownloadingImage);
            this.NavigationService.Navigate(new Uri("/Pages/DownloadingPage.xaml", UriKind.Relative));
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            SwirlControl(SettingsImage);
            this.NavigationService.Navigate(new Uri("/Pages/SettingsPage.xaml", UriKind.Relative));
        }

        private void SleepSettingButton_Click(object sender, RoutedEventArgs e)
        {
            SwirlControl(SleepSettingImage);
            this.NavigationService.Navigate(new Uri("/Pages/SleepSettingPage.xaml", UriKind.Relative));
        }

        private void DemoButton_Click(object sender, RoutedEventArgs e)
        {
            SwirlControl(DemoImage);
            DemoImageViewer.ShouldRemind = false;
            ShowIntroduction();
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            SwirlControl(AboutImage);
            this.NavigationService.Navigate(new Uri("/Pages/AboutPage.xaml", UriKind.Relative));
        }

        private void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from launching the store task is swallowed, so the tap then does
            // nothing.
            try
            {
                MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
                marketplaceDetailTask.ContentType = MarketplaceContentType.Applications;
                marketplaceDetailTask.Show();
            }
            catch
            { }
        }

        private void ReviewButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MarketplaceReviewTask marketplaceReviewTask = new MarketplaceReviewTask();
                marketplaceReviewTask.Show();
            }
            catch
            { }
        }

        private void EmailButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EmailComposeTask emailComposeTask = new EmailComposeTask();
                // The subject includes the app version through the localized format string.
                emailComposeTask.To = TxtReaderUtilities.SUPPORT_EMAIL;
                emailComposeTask.Subject = string.Format(AppResources.Main_FeedbackEmailTitle, TxtReaderUtilities.GetAppVersion());
                emailComposeTask.Show();
            }
            catch
            { }
        }

        /// <summary>
        /// Restarts the help viewer from its first image before showing it; callers set
        /// ShouldRemind first.
        /// </summary>
        private void ShowIntroduction()
        {
            DemoImageViewer.Reset();
            DemoImageViewer.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Back is handled in order: close the help screens if not on first launch, then close the
        /// rename panel, then ask before leaving. Setting Cancel keeps the app on this page.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            if (DemoImageViewer.Visibility == System.Windows.Visibility.Visible && !SettingHelper.IsFirstTimeLaunch())
            {
                DemoImageViewer.Visibility = System.Windows.Visibility.Collapsed;
                e.Cancel = true;
                return;
            }

            if (FileRenamePanel.Visibility == System.Windows.Visibility.Visible)
            {
                renameFileInfo = null;
                SlideOutFileRenamePanel.Begin();
                e.Cancel = true;
                return;
            }

            // While a context menu is open, Back is left to close the menu and no exit prompt is
            // shown.
            if (!isContextMenuLoaded)
            {
                // An active download gets its own warning prompt; otherwise a general exit
                // confirmation is shown. Choosing Cancel in either one keeps the app open.
                if (Downloader.Singleton.IsDownloading())
                {
                    if (MessageBox.Show(AppResources.Main_ExitWhenDownloadingContent, AppResources.Main_ExitWhenDownloadingTitle, MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                    {
                        e.Cancel = true;
                    }
                }
                else if (MessageBox.Show("", AppResources.Main_ExitConfirmationTitle, MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
        }
    }
}
