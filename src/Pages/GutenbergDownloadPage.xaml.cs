/*
 * Browses a Gutenberg catalogue feed page by page, letting the user open folders, search titles
 * and queue books for download. Every load goes through GutenbergReader.Parse with ProcessFeed as
 * its callback. Before the call the page dims its toolbar and shows a progress panel, and the
 * callback restores both. currentPath holds the path being loaded or shown, and pathStack holds
 * the trail of visited folders with the current one on top, which Parent and Refresh use. Home and
 * Search reset that trail.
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
    public partial class GutenbergDownloadPage : PhoneApplicationPage
    {
        private Entry selectedEntry = null;
        private string currentPath = null;
        private Stack<string> pathStack = null;
        public GutenbergDownloadPage()
        {
            InitializeComponent();
            // Turns on tilt feedback for the page and makes TiltGrid items tilt when touched.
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
            LoadEntries(true);
        }

        /// <summary>
        /// Starts from the "path" query parameter, or the home path if it is absent. pathStack is
        /// rebuilt with that single entry, so Parent cannot go above the page the user arrived at.
        /// </summary>
        private void LoadEntries(bool useCache)
        {
            ShowLoadingProgress();
            DisableButtons();
            SearchPanel.Visibility = Visibility.Collapsed;

            String path = null;
            if (!NavigationContext.QueryString.TryGetValue("path", out path))
            {
                path = GutenbergReader.GUTENBUERG_HOME_PATH;
            }

            currentPath = path;
            pathStack = new Stack<string>();
            pathStack.Push(path);

            GutenbergReader.ProcessFeed processFeed = new GutenbergReader.ProcessFeed(ProcessFeed);
            GutenbergReader.Parse(path, processFeed, useCache);
        }

        private void ProcessFeed(Feed feed)
        {
            // Work is queued on the UI thread through Dispatcher.BeginInvoke before any control is
            // touched.
            Dispatcher.BeginInvoke(() =>
            {
                if (feed != null)
                {
                    // A separate next-page entry from the feed is appended once, unless the last
                    // entry already is one; e.g. 20 entries plus a next-page link become 21 items.
                    Entry nextPageEntry = GutenbergReader.getNextPageEntry(feed);
                    if (nextPageEntry != null && feed.Entries != null && feed.Entries.Length > 0 
                        && !GutenbergReader.isNextPageEntry(feed.Entries[feed.Entries.Length - 1])) //only life one next page entry
                    {
                        Entry[] entries = new Entry[feed.Entries.Length + 1];
                        for (int i = 0; i < feed.Entries.Length; ++i)
                        {
                            entries[i] = feed.Entries[i];
                        }
                        entries[feed.Entries.Length] = nextPageEntry;
                        feed.Entries = entries;
                    }
                    // filterEntries decides what is bound. The list is scrolled back to its first
                    // item so that each new page starts at the top.
                    selectedEntry = null;
                    EntryListBox.DataContext = GutenbergReader.filterEntries(feed.Entries);

                    if (EntryListBox.Items != null && EntryListBox.Items.Count > 0)
                    {
                        EntryListBox.UpdateLayout();
                        EntryListBox.ScrollIntoView(EntryListBox.Items[0]);
                    }
                    HideProgress();
                }
                else
                {
                    // A null feed means loading failed. The path pushed by the selection that
                    // started the load is popped, keeping at least one entry, and an error box is
                    // shown.
                    if (pathStack.Count > 1)
                    {
                        pathStack.Pop();
                    }
                    HideProgress();

                    NotificationBoxCommand okCommand = new NotificationBoxCommand(AppResources.Gutenberg_OK, () => { return; });

                    NotificationBox.Show(
                        AppResources.Gutenberg_LoadingFailure,
                        AppResources.Gutenberg_LoadingFailureDesc,
                        okCommand);
                }
                // Buttons are re-enabled on both success and failure, undoing DisableButtons.
                EnableButtons();
            });
        }

        /// <summary>
        /// While loading, Parent, Home and Search are dimmed and ignore taps, but Refresh stays
        /// usable.
        /// </summary>
        private void DisableButtons()
        {
            ParentFolderImage.Opacity = 0.3;
            ParentFolderImage.IsHitTestVisible = false;
            HomeImage.Opacity = 0.3;
            HomeImage.IsHitTestVisible = false;
            SearchImage.Opacity = 0.3;
            SearchImage.IsHitTestVisible = false;
            RefreshImage.Opacity = 1;
            RefreshImage.IsHitTestVisible = true;
        }

        /// <summary>
        /// At the home path, Parent and Home stay disabled because there is nothing above it;
        /// elsewhere all four buttons are active.
        /// </summary>
        private void EnableButtons()
        {
            if (currentPath == GutenbergReader.GUTENBUERG_HOME_PATH)
            {
                ParentFolderImage.Opacity = 0.3;
                ParentFolderImage.IsHitTestVisible = false;
                HomeImage.Opacity = 0.3;
                HomeImage.IsHitTestVisible = false;
                SearchImage.Opacity = 1;
                SearchImage.IsHitTestVisible = true;
                RefreshImage.Opacity = 1;
                RefreshImage.IsHitTestVisible = true;
            }
            else
            {
                ParentFolderImage.Opacity = 1;
                ParentFolderImage.IsHitTestVisible = true;
                HomeImage.Opacity = 1;
                HomeImage.IsHitTestVisible = true;
                SearchImage.Opacity = 1;
                SearchImage.IsHitTestVisible = true;
                RefreshImage.Opacity = 1;
                RefreshImage.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Does nothing when asked for the path that is already current, which stops repeated
        /// loads. Refresh clears currentPath first to get past this check.
        /// </summary>
        private void NavigateToGutenbergPage(string path, bool useCache)
        {
            if (currentPath == null || !currentPath.Equals(path))
            {
                ShowLoadingProgress();
                DisableButtons();
                currentPath = path;

                GutenbergReader.ProcessFeed processFeed = new GutenbergReader.ProcessFeed(ProcessFeed);
                GutenbergReader.Parse(path, processFeed, useCache);
            }
        }

        /// <summary>
        /// Disabling the list during a load also blocks new selections.
        /// </summary>
        private void ShowProgress(String message)
        {
            ProgressTextBlock.Text = message;
            ProgressPanel.Visibility = Visibility.Visible;
            EntryListBox.IsEnabled = false;
        }
        private void ShowLoadingProgress()
        {
            ShowProgress(AppResources.Gutenberg_Loading);
        }
        private void HideProgress()
        {
            EntryListBox.IsEnabled = true;
            ProgressPanel.Visibility = Visibility.Collapsed;
        }

        #region Control Handler
        /// <summary>
        /// A selection made while the progress panel is up is undone and ignored. Only entries
        /// whose ID is a Gutenberg path and not a book lead to navigation.
        /// </summary>
        private void EntryListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListBox)
            {
                ListBox listBox = (ListBox)sender;
                if (listBox.SelectedItem != null)
                {
                    if (ProgressPanel.Visibility == Visibility.Visible)
                    {
                        listBox.SelectedIndex = -1;
                        return;
                    }
                    selectedEntry = (Entry)listBox.SelectedItem;
                    if (selectedEntry != null 
                        && selectedEntry.ID != null 
                        && GutenbergReader.isGutenbergPath(selectedEntry.ID)
                        && !GutenbergReader.isGutenbergBook(selectedEntry.ID))
                    {
                        // Sort and next-page entries replace the top of the stack instead of
                        // adding to it. Parent therefore returns to the folder above, not to the
                        // previous page or ordering of the same list.
                        if (GutenbergReader.isSortEntry(selectedEntry) || GutenbergReader.isNextPageEntry(selectedEntry))
                        {
                            pathStack.Pop();
                            pathStack.Push(selectedEntry.ID);
                        }
                        else
                        {
                            pathStack.Push(selectedEntry.ID);
                        }
                        NavigateToGutenbergPage(selectedEntry.ID, true);
                    }
                }
            }
        }

        private void SearchImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SearchPanel.Visibility = Visibility.Visible;
            SearchTextBox.Focus();
        }

        /// <summary>
        /// Pressing Enter searches titles with the trimmed text. The trail becomes home followed by
        /// the search, and the results load without the cache.
        /// </summary>
        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) 
            {
                SearchPanel.Visibility = Visibility.Collapsed;
                SearchTextBox.Text = SearchTextBox.Text.Trim();
                String path = GutenbergReader.getTitlesSearchPath(SearchTextBox.Text);
                pathStack.Clear();
                pathStack.Push(GutenbergReader.GUTENBUERG_HOME_PATH);
                pathStack.Push(path);
                NavigateToGutenbergPage(path, false);
            }
        }

        private void SearchTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            SearchPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Going home clears the trail down to the home path alone.
        /// </summary>
        private void HomeImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!currentPath.Equals(GutenbergReader.GUTENBUERG_HOME_PATH))
            {
                pathStack.Clear();
                pathStack.Push(GutenbergReader.GUTENBUERG_HOME_PATH);
                NavigateToGutenbergPage(GutenbergReader.GUTENBUERG_HOME_PATH, true);
            }
        }

        /// <summary>
        /// Pops the current folder and loads the one beneath it. With a trail of home, A, B, the
        /// page moves to A and the trail becomes home, A.
        /// </summary>
        private void ParentFolderImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!currentPath.Equals(GutenbergReader.GUTENBUERG_HOME_PATH)
                && pathStack.Count > 1)
            {
                pathStack.Pop();
                NavigateToGutenbergPage(pathStack.Peek(), true);
            }
        }

        /// <summary>
        /// Reloads the top of the trail, bypassing the cache.
        /// </summary>
        private void RefreshImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            currentPath = null;
            NavigateToGutenbergPage(pathStack.Peek(), false);
        }

        /// <summary>
        /// A task is queued only when the icon is fully opaque. After a tap the icon drops to 0.5,
        /// so later taps on the same icon queue nothing.
        /// </summary>
        private void DownloadImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Image) 
            {
                Image image = sender as Image;
                if (image.DataContext != null && image.DataContext is Entry && image.Opacity == 1)
                {
                    Entry entry = image.DataContext as Entry;

                    DownloadTask task = new DownloadTask();
                    task.DownloadTaskType = DownloadTaskTypeEnum.Gutenberg;
                    task.DownloadPath = entry.ID;
                    task.Title = entry.Title;

                    Downloader downloader = Downloader.Singleton;
                    downloader.AppendTask(task);
                }
                image.Opacity = 0.5;
            }
        }
        #endregion
    }
}
