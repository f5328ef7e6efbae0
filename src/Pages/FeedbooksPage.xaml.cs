/*
 * Browses the Feedbooks Atom catalog and queues books for download. pathStack holds the feed
 * addresses from the catalog root to the feed shown, and currentPath holds the address last
 * requested. LoadEntries resets both to the root. NavigateToFeedbooksPage requests a different
 * address, and ProcessFeed, the parse callback, shows the entries or reports a failure on the UI
 * thread. While a load runs, the progress panel is visible, the list is disabled and the images
 * are dimmed; EnableButtons then restores the images depending on whether currentPath is the root.
 * Selecting a folder entry pushes its ID and navigates, but a next-page entry replaces the top of
 * the stack instead of nesting under it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using TXTReader.Atom;
using TXTReader.Reader;
using Tomers.Phone.Controls;
using TXTReader.Resources;
using TXTReader.Controls;

namespace TXTReader.Pages
{
    public partial class FeedbooksPage : PhoneApplicationPage
    {
        /// <summary>
        /// This is set when an entry is selected and cleared each time a new feed is shown.
        /// </summary>
        private Entry selectedEntry = null;
        /// <summary>
        /// The feed address last requested. Null makes NavigateToFeedbooksPage load even the
        /// address it already holds.
        /// </summary>
        private string currentPath = null;
        /// <summary>
        /// The stack starts with the catalog root at the bottom. Its top is the feed shown or the
        /// feed being loaded, and Parent and Refresh read from it.
        /// </summary>
        private Stack<string> pathStack = null;
        public FeedbooksPage()
        {
            InitializeComponent();
            Microsoft.Phone.Controls.TiltEffect.SetIsTiltEnabled(this, true);
            Microsoft.Phone.Controls.TiltEffect.TiltableItems.Add(typeof(TiltGrid));
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (SettingHelper.IsPasscodeOn() && !(Application.Current as App).IsAuthorized)
            {
                PasscodeControl.Visibility = Visibility.Visible;
                PasscodeControl.IsEnabled = true;
            }

            TxtReaderUtilities.ReadBackground(LayoutRoot, "/Images/NormalBackground.png");
            // Passing true lets the first load come from the cache.
            LoadEntries(true);
        }

        private void LoadEntries(bool useCache)
        {
            ShowLoadingProgress();
            DisableButtons();
            SearchPanel.Visibility = Visibility.Collapsed;

            // currentPath is set before the request so that EnableButtons, run after the callback,
            // sees the root and dims the parent and home images.
            currentPath = FeedbooksReader.FEEDBOOKS_CATALOG_ATOM;
            pathStack = new Stack<string>();
            pathStack.Push(currentPath);

            FeedbooksReader.Parse(currentPath, new FeedbooksReader.ProcessFeed(ProcessFeed), useCache);
        }

        private void ProcessFeed(Feed feed)
        {
            // BeginInvoke queues the update on the page's dispatcher thread, where the controls
            // may be touched.
            Dispatcher.BeginInvoke(() =>
            {
                if (feed != null)
                {
                    Entry nextPageEntry = FeedbooksReader.getNextPageEntry(feed);
                    // If the feed has a next-page link and its last entry is not already one, the
                    // link is appended as an extra entry. For example, 20 entries become 21, and
                    // the 21st opens the next page.
                    if (nextPageEntry != null && feed.Entries != null && feed.Entries.Length > 0
                        && !FeedbooksReader.isNextPageEntry(feed.Entries[feed.Entries.Length - 1]))
                    {
                        Entry[] entries = new Entry[feed.Entries.Length + 1];
                        feed.Entries.CopyTo(entries, 0);
                        entries[feed.Entries.Length] = nextPageEntry;
                        feed.Entries = entries;
                    }
                    selectedEntry = null;
                    // filterEntries decides which entries reach the list through its DataContext.
                    EntryListBox.DataContext = FeedbooksReader.filterEntries(feed.Entries);

                    if (EntryListBox.Items != null && EntryListBox.Items.Count > 0)
                    {
                        // UpdateLayout runs first so the list has laid out the new items before it
                        // scrolls back to the first one.
                        EntryListBox.UpdateLayout();
                        EntryListBox.ScrollIntoView(EntryListBox.Items[0]);
                    }
                    HideProgress();
                }
                else
                {
                    // On failure the top address is dropped (for a selection or a search, that is
                    // the one just pushed), but at least one entry always stays. currentPath keeps
                    // the failed address.
                    if (pathStack.Count > 1)
                    {
                        pathStack.Pop();
                    }
                    HideProgress();

                    NotificationBoxCommand okCommand = new NotificationBoxCommand(AppResources.Feedbooks_OK, () => { return; });

                    NotificationBox.Show(
                        AppResources.Feedbooks_LoadingFailure,
                        AppResources.Feedbooks_LoadingFailureDesc,
                        okCommand);
                }
                // This runs on both branches, so the images are never left dimmed after a
                // callback.
                EnableButtons();
            });
        }

        private void DisableButtons()
        {
            ParentFolderImage.Opacity = 0.3;
            ParentFolderImage.IsHitTestVisible = false;
            HomeImage.Opacity = 0.3;
            HomeImage.IsHitTestVisible = false;
            SearchImage.Opacity = 0.3;
            SearchImage.IsHitTestVisible = false;
        }

        private void EnableButtons()
        {
            // Whether this is the root is judged from currentPath, not from the stack depth.
            bool home = currentPath == FeedbooksReader.FEEDBOOKS_CATALOG_ATOM;
            ParentFolderImage.Opacity = home ? 0.3 : 1;
            ParentFolderImage.IsHitTestVisible = !home;
            HomeImage.Opacity = home ? 0.3 : 1;
            HomeImage.IsHitTestVisible = !home;
            // Search is always available once a load has finished.
            SearchImage.Opacity = 1;
            SearchImage.IsHitTestVisible = true;
        }

        private void NavigateToFeedbooksPage(string path, bool useCache)
        {
            // A request for the address already held does nothing, with no progress panel and no
            // change to the buttons. Refresh clears currentPath first to get past this check.
            if (currentPath == null || !currentPath.Equals(path))
            {
                ShowLoadingProgress();
                DisableButtons();
                // currentPath is set before the response arrives so that EnableButtons judges the
                // root from the address just requested.
                currentPath = path;

                FeedbooksReader.Parse(path, new FeedbooksReader.ProcessFeed(ProcessFeed), useCache);
            }
        }

        private void ShowLoadingProgress()
        {
            ProgressTextBlock.Text = AppResources.Feedbooks_Loading;
            ProgressPanel.Visibility = Visibility.Visible;
            EntryListBox.IsEnabled = false;
        }
        private void HideProgress()
        {
            EntryListBox.IsEnabled = true;
            ProgressPanel.Visibility = Visibility.Collapsed;
        }

        #region Control Handler
        private void EntryListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox listBox = (ListBox)sender;
            if (listBox.SelectedItem != null)
            {
                // A selection made while a load is running is undone and ignored.
                if (ProgressPanel.Visibility == Visibility.Visible)
                {
                    listBox.SelectedIndex = -1;
                    return;
                }
                selectedEntry = (Entry)listBox.SelectedItem;
                // Only folder entries navigate. Any other entry is just recorded in selectedEntry.
                if (FeedbooksReader.isFeedbooksFolder(selectedEntry))
                {
                    // A next-page entry replaces the current page on the stack. For example,
                    // [root, A] becomes [root, A2], so Parent goes straight back to the root.
                    if (FeedbooksReader.isNextPageEntry(selectedEntry))
                    {
                        pathStack.Pop();
                    }
                    pathStack.Push(selectedEntry.ID);
                    NavigateToFeedbooksPage(selectedEntry.ID, true);
                }
            }
        }

        private void SearchImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SearchPanel.Visibility = Visibility.Visible;
            SearchTextBox.Focus();
        }

        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SearchPanel.Visibility = Visibility.Collapsed;
                SearchTextBox.Text = SearchTextBox.Text.Trim();
                String path = FeedbooksReader.getSearchPath(SearchTextBox.Text);
                // Search results sit right above the root, so Parent from the results returns to
                // the catalog.
                pathStack.Clear();
                pathStack.Push(FeedbooksReader.FEEDBOOKS_CATALOG_ATOM);
                pathStack.Push(path);
                // Passing false skips the cache, so every search is fetched fresh.
                NavigateToFeedbooksPage(path, false);
            }
        }

        private void SearchTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the box hides the panel without searching.
            SearchPanel.Visibility = Visibility.Collapsed;
        }

        private void HomeImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            pathStack.Clear();
            pathStack.Push(FeedbooksReader.FEEDBOOKS_CATALOG_ATOM);
            NavigateToFeedbooksPage(FeedbooksReader.FEEDBOOKS_CATALOG_ATOM, true);
        }

        private void ParentFolderImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The guard keeps the bottom entry, and Peek then gives the new top to load.
            if (pathStack.Count > 1)
            {
                pathStack.Pop();
                NavigateToFeedbooksPage(pathStack.Peek(), true);
            }
        }

        private void RefreshImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clearing currentPath makes the same address reload, and passing false to the next
            // call skips the cache.
            currentPath = null;
            NavigateToFeedbooksPage(pathStack.Peek(), false);
        }

        private void DownloadImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The tapped image carries its entry in DataContext.
            Image image = (Image)sender;
            Entry entry = image.DataContext as Entry;
            // Only an image at full opacity queues a task. Setting it to 0.5 afterwards makes a
            // second tap on the same image do nothing.
            if (FeedbooksReader.isFeedbooksBook(entry) && image.Opacity == 1)
            {
                DownloadTask task = new DownloadTask();
                task.DownloadTaskType = DownloadTaskTypeEnum.Feedbooks;
                task.DownloadPath = FeedbooksReader.getFeedbooksBookDownloadPath(entry);
                task.Title = entry.Title;

                Downloader.Singleton.AppendTask(task);
                image.Opacity = 0.5;
            }
        }
        #endregion
    }
}
