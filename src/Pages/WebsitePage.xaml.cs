/*
 * Hosts an in-app web browser whose page loads are also probed over HTTP, so that plain-text and
 * EPUB responses can be offered as downloads and other known formats are reported as unsupported.
 * The current address and a back stack of earlier addresses live on the App object rather than on
 * the page, so a new page instance resumes where the last one stopped. Favorites, the home page
 * and recommendations come from SettingHelper and are shown in slide-in panels, and the
 * application bar is hidden while any of those panels is open. A detected download is held in
 * fileDownloadTask until the user confirms a file name and it is handed to the Downloader
 * singleton.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Navigation;
using Microsoft.Phone.Tasks;
using System.Windows.Threading;
using Tomers.Phone.Controls;
using TXTReader.Resources;
using System.Windows;
using System.Windows.Input;
using TXTReader.Reader;
using TXTReader.Model;
using System.Windows.Media.Animation;
using TXTReader.Controls;
using System.Net;
using System.IO;

namespace TXTReader.Pages
{
    public partial class WebsitePage : PhoneApplicationPage
    {
        /// <summary>
        /// Application bar controls built in code by BuildApplicationBar; BackButton must exist
        /// before UpdateButtons runs, which is why the constructor builds the bar first.
        /// </summary>
        private ApplicationBarIconButton BackButton;
        private ApplicationBarIconButton HomePageButton;
        private ApplicationBarIconButton FavoritesButton;
        private ApplicationBarIconButton RecommendationsButton;
        private ApplicationBarMenuItem AddToFavoritesMenuItem;
        private ApplicationBarMenuItem SaveAsHomePageMenuItem;
        private ApplicationBarMenuItem RecommendWebsiteMenuItem;

        /// <summary>
        /// Last address the Navigating handler probed; used to skip a second probe when the same
        /// address is reported twice in a row.
        /// </summary>
        private string previousNavigatingAbsoluteUri;
        /// <summary>
        /// Settings object loaded once in the constructor; favorites, the home page and the
        /// favorites list binding all read and modify this same instance, and
        /// SaveFavoriteButton_Click writes it back through SettingHelper.SetWebsites.
        /// </summary>
        private WebsitesInfo websites;
        /// <summary>
        /// Null while the detail panel is adding a favorite and set to the edited entry while it is
        /// editing one; SaveFavoriteButton_Click chooses between the add and update paths from this
        /// value.
        /// </summary>
        private WebsiteInfo currentFavorite;
        /// <summary>
        /// True while a favorite's context menu is open, so OnBackKeyPress leaves the favorites
        /// panel in place for that press.
        /// </summary>
        private bool isContextMenuLoaded = false;
        /// <summary>
        /// Pending download built by the HTTP probe, including the response it came from; cleared
        /// by Cancel and by the back key, and consumed by SaveFileButton_Click.
        /// </summary>
        private DownloadTask fileDownloadTask;

        private WebBrowser webBrowser;
        /// <summary>
        /// One-shot timer armed by WebNavigate for addresses ending in the hard-coded host path; a
        /// new navigation to such an address stops and replaces any timer still running.
        /// </summary>
        private DispatcherTimer dt;

        // Constructor
        public WebsitePage()
        {
            // The application bar is built before anything calls UpdateButtons or touches
            // BackButton.
            InitializeComponent();
            BuildApplicationBar();

            // 开始Tilt效果
            TiltEffect.SetIsTiltEnabled(this, true);
            TiltEffect.TiltableItems.Add(typeof(TiltGrid));

            // 读取本地设置的table。
            websites = SettingHelper.GetWebsites();

            // The browser must be created and in the visual tree before WebNavigate calls Navigate
            // on it.
            CreateWebBrowser();
            // The App keeps WebCurrent across page instances; on the first visit it is seeded from
            // the saved home page, otherwise the page reopens the last address visited.
            if ((Application.Current as App).WebCurrent == null)
            {
                Uri websiteURL = new Uri(websites.HomePage.URL);
                (Application.Current as App).WebCurrent = websiteURL;
                WebNavigate((Application.Current as App).WebCurrent.AbsoluteUri);
            }
            else
            {
                WebNavigate((Application.Current as App).WebCurrent.AbsoluteUri);
            }

            // The list is bound directly to the settings collection, so adds and removes made
            // elsewhere in this page act on the same list the user sees.
            FavoriteListBox.ItemsSource = websites.Favorites;

            AppConfiguration appConfiguration = SettingHelper.GetAppConfiguration();
            // Recommendations are optional; the list is bound only when the configuration exists
            // and holds at least one entry, so an empty or missing configuration leaves the list
            // without a source.
            if (appConfiguration != null && appConfiguration.WebsiteConfiguration != null && appConfiguration.WebsiteConfiguration.Recommendations != null && appConfiguration.WebsiteConfiguration.Recommendations.Count > 0)
            {
                RecommendationListBox.ItemsSource = appConfiguration.WebsiteConfiguration.Recommendations;
            }

            // Disables Back when the shared back stack is missing or empty, for example on the
            // very first visit.
            UpdateButtons();
        }

        #region 页面加载和设置

        /// <summary>
        /// Replaces the WebBrowser control with a new one in row 1 of ContentPanel; handlers on the
        /// old control are detached so it raises no further events into this page once removed.
        /// </summary>
        private void CreateWebBrowser()
        {
            if (webBrowser != null && ContentPanel.Children != null && ContentPanel.Children.Contains(webBrowser))
            {
                ContentPanel.Children.Remove(webBrowser);
                webBrowser.Navigating -= WebBrowser_Navigating;
                webBrowser.Navigated -= WebBrowser_Navigated;
                webBrowser.NavigationFailed -= WebBrowser_NavigationFailed;
                webBrowser.LoadCompleted -= WebBrowser_LoadCompleted;
            }

            // MessagePanel is removed and then added back after the new browser so that it is the
            // later child in the same grid row and is drawn on top of the browser.
            if (MessagePanel != null && ContentPanel.Children != null && ContentPanel.Children.Contains(MessagePanel))
            {
                ContentPanel.Children.Remove(MessagePanel);
            }

            // 创建WebBrowser
            webBrowser = new WebBrowser();
            webBrowser.IsScriptEnabled = true;
            webBrowser.Navigating += WebBrowser_Navigating;
            webBrowser.Navigated += WebBrowser_Navigated;
            webBrowser.NavigationFailed += WebBrowser_NavigationFailed;
            webBrowser.LoadCompleted += WebBrowser_LoadCompleted;
            webBrowser.SetValue(Grid.RowProperty, 1);
            ContentPanel.Children.Add(webBrowser);

            // 重新添加MessagePanel
            MessagePanel.SetValue(Grid.RowProperty, 1);
            ContentPanel.Children.Add(MessagePanel);
        }

        /// <summary>
        /// When a passcode is set and the App has not yet been authorized, the passcode control is
        /// shown over the page; nothing else here waits for it.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (SettingHelper.IsPasscodeOn() && !(Application.Current as App).IsAuthorized)
            {
                // passcode界面
                PasscodeControl.Visibility = System.Windows.Visibility.Visible;
                PasscodeControl.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs for every navigation the browser begins. It updates the address box, then issues a
        /// separate HTTP request for the same address and inspects the response's Content-Type on a
        /// background callback; the browser's own navigation is never cancelled here, so the page
        /// keeps loading while the probe runs.
        /// </summary>
        private void WebBrowser_Navigating(object sender, NavigatingEventArgs e)
        {
            // javascript: addresses are not shown, so the address box keeps the last real page
            // address.
            if (!string.IsNullOrWhiteSpace(e.Uri.AbsoluteUri) && !e.Uri.AbsoluteUri.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            {
                URLTextBox.Text = e.Uri.AbsoluteUri;
            }

            // One hard-coded address path gets a not-supported notice and no probe; the return
            // also skips updating previousNavigatingAbsoluteUri.
            if (e.Uri.AbsoluteUri.Contains("coay.com/txt_epub.php"))
            {
                NotificationBox.Show(AppResources.Websites_Sorry, AppResources.Websites_CoayDotComNotSupported,
                    new NotificationBoxCommand(AppResources.Websites_OK, () => { }));
                return;
            }

            // A repeat of the address just probed is ignored, so the same file is not offered
            // twice when the browser reports one address twice in a row.
            if (e.Uri.AbsoluteUri.Equals(previousNavigatingAbsoluteUri))
            {
                return;
            }
            previousNavigatingAbsoluteUri = e.Uri.AbsoluteUri;

            try
            {
                // The probe uses a fresh request to the same absolute address; buffering the read
                // stream and following redirects means the final response, not a redirect page,
                // decides the file type.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(e.Uri.AbsoluteUri, UriKind.Absolute));
                request.AllowReadStreamBuffering = true;
                request.AllowAutoRedirect = true;
                // The callback runs off the UI thread, so every control update inside it is sent
                // back through Dispatcher.BeginInvoke. The request itself is passed as the async
                // state and read back with AsyncState.
                request.BeginGetResponse(r =>
                {
                    try
                    {
                        HttpWebRequest req = (HttpWebRequest)r.AsyncState;
                        HttpWebResponse httpResponse = (HttpWebResponse)req.EndGetResponse(r);
                        if (httpResponse != null && !string.IsNullOrWhiteSpace(httpResponse.ContentType))
                        {
                            // A response is treated as a downloadable book when its Content-Type
                            // names plain text, a download text type or an EPUB type, or when the
                            // final request path ends in .epub whatever the Content-Type; for
                            // example a .epub path served as application/octet-stream lands here,
                            // not in the octet-stream branch below.
                            if (httpResponse.ContentType.Contains("text/plain") || httpResponse.ContentType.Contains("text/download") ||
                                httpResponse.ContentType.Contains("application/epub+zip") || httpResponse.ContentType.Contains("application/x-epub")
                                || req.RequestUri.AbsolutePath.EndsWith(".epub", StringComparison.OrdinalIgnoreCase))
                            {
                                // The download task is built on the UI thread because it ends by
                                // filling the save panel's text boxes and starting its animation.
                                Dispatcher.BeginInvoke(() =>
                                {
                                    DownloadTask downloadTask = new DownloadTask();
                                    downloadTask.DownloadTaskType = DownloadTaskTypeEnum.Website;
                                    downloadTask.DownloadPath = e.Uri.AbsoluteUri;
                                    // The default title is the decoded last path segment without
                                    // its extension; for example /books/my%20book.txt becomes
                                    // /books/my book.txt and then my book, before invalid
                                    // characters are filtered out.
                                    downloadTask.Title = System.Net.HttpUtility.UrlDecode(e.Uri.AbsolutePath);
                                    downloadTask.Title = Path.GetFileNameWithoutExtension(downloadTask.Title);
                                    downloadTask.Title = FileHelper.FilterInvalidCharFromFileName(downloadTask.Title);
                                    // The response object is carried on the task so the download
                                    // can read it after the user confirms, rather than requesting
                                    // the file again from this page.
                                    downloadTask.WebResponse = httpResponse;

                                    // Only the two text types give TXT; every other case that
                                    // reached this branch, including the .epub path match, gives
                                    // EPUB.
                                    if (httpResponse.ContentType.Contains("text/plain") || httpResponse.ContentType.Contains("text/download"))
                                    {
                                        downloadTask.FileType = DownloadTaskFileTypeEnum.TXT;
                                    }
                                    else
                                    {
                                        downloadTask.FileType = DownloadTaskFileTypeEnum.EPUB;
                                    }

                                    // A Content-Disposition header, if present, overrides the
                                    // path-based title; only the first header whose name matches,
                                    // ignoring case, is examined.
                                    bool foundTitleFromResponseHeaders = false;
                                    if (httpResponse.Headers != null && httpResponse.Headers.Count > 0)
                                    {
                                        foreach (string key in httpResponse.Headers.AllKeys)
                                        {
                                            if (key.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase))
                                            {
                                                string contentDisposition = httpResponse.Headers[key]; // attachment; filename="filename.txt"
                                                // The header value is split on semicolons and each
                                                // part trimmed; in attachment; filename=x.txt the
                                                // second part, filename=x.txt, is the one matched
                                                // below.
                                                foreach (string subString in contentDisposition.Split(';'))
                                                {
                                                    string value = subString.Trim(); // filename="filename.txt"
                                                    // StartsWith("filename") also matches the filename*
                                                    // form, so both plain and encoded parameters are
                                                    // handled by the same code.
                                                    if (value.StartsWith("filename") && value.Contains("="))
                                                    {
                                                        // Everything after the first equals sign is the file
                                                        // name; in filename*=UTF-8''a%20b.epub that is
                                                        // UTF-8''a%20b.epub, which URL-decodes to UTF-8''a
                                                        // b.epub.
                                                        int index = value.IndexOf("=") + 1;
                                                        // With nothing after the equals sign the index
                                                        // equals the length, so the title is left as it was,
                                                        // yet the header still counts as found and the
                                                        // search stops.
                                                        if (index < value.Length)
                                                        {
                                                            string filename = value.Substring(index, value.Length - index);
                                                            filename = System.Net.HttpUtility.UrlDecode(filename);
                                                            filename = FileHelper.FilterInvalidCharFromFileName(filename);
                                                            // An encoded name that, after filtering, still
                                                            // begins with the seven-character UTF-8'' prefix has
                                                            // that prefix cut off; UTF-8''a b.epub becomes a
                                                            // b.epub and the title becomes a b.
                                                            if (filename.StartsWith("UTF-8''")) // 路隐.epub
                                                            {
                                                                filename = filename.Substring(7, filename.Length - 7); // 路隐.epub
                                                            }
                                                            downloadTask.Title = Path.GetFileNameWithoutExtension(filename);
                                                        }
                                                        foundTitleFromResponseHeaders = true;
                                                    }
                                                    // Stops at the first filename parameter, so a later
                                                    // filename* part in the same header is not read once
                                                    // a plain filename has matched.
                                                    if (foundTitleFromResponseHeaders)
                                                    {
                                                        break;
                                                    }
                                                }
                                                // Only one Content-Disposition header is looked at,
                                                // whether or not a file name was found in it.
                                                break;
                                            }
                                        }
                                    }

                                    // Storing the task here is what lets SaveFileButton_Click
                                    // queue it later; showing the panel and hiding the application
                                    // bar follow the same pattern as the other slide-in panels.
                                    fileDownloadTask = downloadTask;
                                    FileNameTextBox.Text = downloadTask.Title;
                                    FileURLTextBox.Text = e.Uri.AbsoluteUri;
                                    SlideInSaveFilePanel.Begin();
                                    ApplicationBar.IsVisible = false;
                                });

                            }
                            else if (httpResponse.ContentType.Contains("application/zip") || httpResponse.ContentType.Contains("application/x-zip-compressed"))
                            {
                                // Archive, PDF, help, e-book and rich-text types each get a brief
                                // on-page notice naming the unsupported extension; no task is
                                // created and nothing changes in the browser.
                                Dispatcher.BeginInvoke(() =>
                                {
                                    FlashOneMessage(string.Format(AppResources.Websites_ThisFileTypeNotSupported, ".ZIP"));
                                });
                            }
                            else if (httpResponse.ContentType.Contains("application/x-rar-compressed"))
                            {
                                Dispatcher.BeginInvoke(() =>
                                {
                                    FlashOneMessage(string.Format(AppResources.Websites_ThisFileTypeNotSupported, ".RAR"));
                                });
                            }
                            else if (httpResponse.ContentType.Contains("application/pdf"))
                            {
                                Dispatcher.BeginInvoke(() =>
                                {
                                    FlashOneMessage(string.Format(AppResources.Websites_ThisFileTypeNotSupported, ".PDF"));
                                });
                            }
                            else if (httpResponse.ContentType.Contains("application/vnd.ms-htmlhelp"))
                            {
                                Dispatcher.BeginInvoke(() =>
                                {
                                    FlashOneMessage(string.Format(AppResources.Websites_ThisFileTypeNotSupported, ".CHM"));
                                });
                            }
                            else if (httpResponse.ContentType.Contains("application/x-mobipocket-ebook"))
                            {
                                Dispatcher.BeginInvoke(() =>
                                {
                                    FlashOneMessage(string.Format(AppResources.Websites_ThisFileTypeNotSupported, ".MOBI"));
                                });
                            }
                            else if (httpResponse.ContentType.Contains("application/rtf"))
                            {
                                Dispatcher.BeginInvoke(() =>
                                {
                                    FlashOneMessage(string.Format(AppResources.Websites_ThisFileTypeNotSupported, ".RTF"));
                                });
                            }
                            else if (httpResponse.ContentType.Contains("application/x-sony-bbeb"))
                            {
                                Dispatcher.BeginInvoke(() =>
                                {
                                    FlashOneMessage(string.Format(AppResources.Websites_ThisFileTypeNotSupported, ".LRF"));
                                });
                            }
                            else if (httpResponse.ContentType.Contains("application/pdb"))
                            {
                                Dispatcher.BeginInvoke(() =>
                                {
                                    FlashOneMessage(string.Format(AppResources.Websites_ThisFileTypeNotSupported, ".PDB"));
                                });
                            }
                            else if (httpResponse.ContentType.Contains("application/octet-stream"))
                            {
                                // A generic binary type gets a notice with no extension because
                                // the real format cannot be told from the Content-Type.
                                Dispatcher.BeginInvoke(() =>
                                {
                                    FlashOneMessage(AppResources.Websites_FileTypeNotSupported);
                                });
                            }
                        }
                    }
                    catch (Exception ee)
                    {
                        // Any failure in the probe, such as a network error from EndGetResponse,
                        // is caught and discarded, so the page simply shows whatever the browser
                        // loaded.
                        ee.ToString();
                    }
                }, request);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the progress bar until LoadCompleted or NavigationFailed hides it, and records
        /// history: when the browser lands on an address other than the App's current one, the old
        /// current address is pushed onto the back stack and the new one becomes current.
        /// </summary>
        private void WebBrowser_Navigated(object sender, NavigationEventArgs e)
        {
            if (ProgressBar.Visibility == System.Windows.Visibility.Collapsed)
            {
                ProgressBar.Visibility = System.Windows.Visibility.Visible;
            }

            if ((Application.Current as App).WebBackStack == null)
            {
                (Application.Current as App).WebBackStack = new Stack<Uri>();
            }
            // The comparison with WebCurrent is what stops Back from growing the stack:
            // BackButton_Click sets WebCurrent to the popped address before navigating, so
            // arriving there pushes nothing.
            if (e.Uri.IsAbsoluteUri && !e.Uri.AbsoluteUri.Equals((Application.Current as App).WebCurrent.AbsoluteUri))
            {
                if ((Application.Current as App).WebCurrent != null)
                {
                    (Application.Current as App).WebBackStack.Push((Application.Current as App).WebCurrent);
                }
                (Application.Current as App).WebCurrent = e.Uri;

                UpdateButtons(); // 根据当前Uri，是否禁用backbutton
            }

        }

        /// <summary>
        /// The progress bar is hidden once the page finishes loading; the visibility state is also
        /// read by the delayed-reload timer in WebNavigate.
        /// </summary>
        private void WebBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            if (ProgressBar.Visibility == System.Windows.Visibility.Visible)
            {
                ProgressBar.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A failed navigation hides the progress bar as well, so a failed load does not leave it
        /// showing.
        /// </summary>
        private void WebBrowser_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (ProgressBar.Visibility == System.Windows.Visibility.Visible)
            {
                ProgressBar.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Enter navigates to whatever is typed, with the same prefixing rules as WebNavigate, then
        /// moves focus off the address box to the browser.
        /// </summary>
        private void URLTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                string url = URLTextBox.Text;
                WebNavigate(url);
                webBrowser.Focus();
            }
        }

        private void URLTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            URLTextBox.SelectAll();
        }
        #endregion

        #region 控制区
        /// <summary>
        /// Four icon buttons and three menu items are created with localized text; icon paths are
        /// relative to the application package.
        /// </summary>
        private void BuildApplicationBar()
        {
            ApplicationBar = new ApplicationBar();
            ApplicationBar.IsMenuEnabled = true;
            ApplicationBar.Opacity = 1;

            BackButton = new ApplicationBarIconButton(new Uri("/Images/appbar.previous.rest.png", UriKind.Relative));
            BackButton.Text = AppResources.Websites_Back;
            BackButton.Click += BackButton_Click;
            ApplicationBar.Buttons.Add(BackButton);

            HomePageButton = new ApplicationBarIconButton(new Uri("/Images/appbar.home.rest.png", UriKind.Relative));
            HomePageButton.Text = AppResources.Websites_HomePage;
            HomePageButton.Click += HomePageButton_Click;
            ApplicationBar.Buttons.Add(HomePageButton);

            FavoritesButton = new ApplicationBarIconButton(new Uri("/Images/appbar.favs.rest.png", UriKind.Relative));
            FavoritesButton.Text = AppResources.Websites_Favorites;
            FavoritesButton.Click += FavoritesButton_Click;
            ApplicationBar.Buttons.Add(FavoritesButton);

            RecommendationsButton = new ApplicationBarIconButton(new Uri("/Images/appbar.recommendation.rest.png", UriKind.Relative));
            RecommendationsButton.Text = AppResources.Websites_Recommend;
            RecommendationsButton.Click += RecommendationsButton_Click;
            ApplicationBar.Buttons.Add(RecommendationsButton);

            AddToFavoritesMenuItem = new ApplicationBarMenuItem(AppResources.Websites_AddToFavorites);
            AddToFavoritesMenuItem.Click += AddToFavoritesMenuItem_Click;
            ApplicationBar.MenuItems.Add(AddToFavoritesMenuItem);

            SaveAsHomePageMenuItem = new ApplicationBarMenuItem(AppResources.Websites_SaveHomePage);
            SaveAsHomePageMenuItem.Click += SaveAsHomePageMenuItem_Click;
            ApplicationBar.MenuItems.Add(SaveAsHomePageMenuItem);

            RecommendWebsiteMenuItem = new ApplicationBarMenuItem(AppResources.Websites_RecommendAWebsite);
            RecommendWebsiteMenuItem.Click += RecommendWebsiteMenuItem_Click;
            ApplicationBar.MenuItems.Add(RecommendWebsiteMenuItem);
        }

        /// <summary>
        /// Back is enabled only when the shared back stack holds at least one address; callers run
        /// this after every push or pop.
        /// </summary>
        private void UpdateButtons()
        {
            if ((Application.Current as App).WebBackStack == null || (Application.Current as App).WebBackStack.Count == 0)
            {
                BackButton.IsEnabled = false;
            }
            else
            {
                BackButton.IsEnabled = true;
            }
        }

        private void RefreshImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Reloads WebCurrent in a brand-new browser; the true argument keeps WebNavigate from
        /// arming the delayed reload, so a reload started by that timer does not schedule another.
        /// </summary>
        private void Refresh()
        {
            // 先重新创建webbrowser，以避免不能回退到上一个页面。
            CreateWebBrowser();
            WebNavigate((Application.Current as App).WebCurrent.AbsoluteUri, true);
        }

        /// <summary>
        /// Pops the most recent address from the shared stack and makes it current before
        /// navigating; see WebBrowser_Navigated for why this prevents the address being pushed
        /// again.
        /// </summary>
        private void BackButton_Click(object sender, EventArgs e)
        {
            if ((Application.Current as App).WebBackStack == null)
            {
                (Application.Current as App).WebBackStack = new Stack<Uri>();
            }
            // With an empty stack the click does nothing.
            if ((Application.Current as App).WebBackStack.Count > 0)
            {
                (Application.Current as App).WebCurrent = (Application.Current as App).WebBackStack.Pop();
                WebNavigate((Application.Current as App).WebCurrent.AbsoluteUri);
                UpdateButtons();
            }
        }

        /// <summary>
        /// Navigates to the home page held in the settings object, which
        /// SaveAsHomePageMenuItem_Click can change during the session.
        /// </summary>
        private void HomePageButton_Click(object sender, EventArgs e)
        {
            WebNavigate(websites.HomePage.URL);
        }

        /// <summary>
        /// Panels are shown by storyboards defined in the page markup; the application bar is
        /// hidden while a panel is open and restored when it closes.
        /// </summary>
        private void FavoritesButton_Click(object sender, EventArgs e)
        {
            ApplicationBar.IsVisible = false;
            SlideInFavoritesPanel.Begin();
        }

        private void RecommendationsButton_Click(object sender, EventArgs e)
        {
            ApplicationBar.IsVisible = false;
            SlideInRecommendationPanel.Begin();
        }

        /// <summary>
        /// Prefills the detail panel with the current host as name and the full current address as
        /// URL; clearing currentFavorite puts the panel into add mode.
        /// </summary>
        private void AddToFavoritesMenuItem_Click(object sender, EventArgs e)
        {
            FavoriteNameTextBox.Text = (Application.Current as App).WebCurrent.Host;
            FavoriteURLTextBox.Text = (Application.Current as App).WebCurrent.AbsoluteUri;
            FavoriteDetailTitleTextBlock.Text = AppResources.Websites_AddToFavoritesTitle;
            currentFavorite = null;
            ApplicationBar.IsVisible = false;
            SlideInFavoriteDetailPanel.Begin();
        }

        /// <summary>
        /// Sets both the name and the URL of the home page entry to the current absolute address in
        /// the shared settings object.
        /// </summary>
        private void SaveAsHomePageMenuItem_Click(object sender, EventArgs e)
        {
            websites.HomePage.Name = (Application.Current as App).WebCurrent.AbsoluteUri;
            websites.HomePage.URL = (Application.Current as App).WebCurrent.AbsoluteUri;
            FlashOneMessage(AppResources.Websites_HomepageSaved);
        }

        /// <summary>
        /// Opens the system e-mail composer addressed to the support address with a localized
        /// subject and two localized body lines; any exception from the task is caught and ignored.
        /// </summary>
        private void RecommendWebsiteMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                EmailComposeTask emailComposeTask = new EmailComposeTask();
                emailComposeTask.To = TxtReaderUtilities.SUPPORT_EMAIL;
                emailComposeTask.Subject = string.Format(AppResources.Websites_RecommendEmailTitle);
                emailComposeTask.Body = AppResources.Websites_RecommendEmailLine1 + "\r\n" + AppResources.Websites_RecommendEmailLine2;
                emailComposeTask.Show();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows a short message through the FlashMessage storyboard; empty or whitespace messages
        /// are ignored, others are trimmed first.
        /// </summary>
        private void FlashOneMessage(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                MessageTextBlock.Text = message.Trim();
                FlashMessage.Begin();
            }
        }

        private void WebNavigate(string url, bool isRefresh)
        {
            if (url == null)
            {
                url = "";
            }
            url = url.Trim();
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                url = "http://" + url;
            }
            try
            {
                // 如果是SkyDrive，并且不是由“刷新”而加载的。
                if (!isRefresh && url.EndsWith("skydrive.live.com/", StringComparison.OrdinalIgnoreCase))
                {
                    // A timer still running from an earlier navigation is stopped before a new one
                    // replaces it, so only one delayed reload can be pending.
                    if (dt != null && dt.IsEnabled)
                    {
                        dt.Stop();
                    }

                    // Fires once, five seconds after navigation starts, to check whether the page
                    // is still loading.
                    dt = new DispatcherTimer();
                    dt.Interval = new TimeSpan(0, 0, 0, 5, 0);
                    // The reload happens only if the address box still ends with the host path and
                    // the progress bar is still visible, meaning LoadCompleted or NavigationFailed
                    // has not yet run; a page that finished loading in time is left alone.
                    dt.Tick += (Object obj, EventArgs EventArgs) =>
                    {
                        // 如果加载进度已经结束了
                        if (URLTextBox.Text.EndsWith("skydrive.live.com/") && ProgressBar.Visibility == System.Windows.Visibility.Visible)
                        {
                            // 重新加载
                            Dispatcher.BeginInvoke(() =>
                            {
                                // Refresh recreates the browser and navigates with the refresh
                                // flag set, so this path does not arm another timer.
                                Refresh();
                            });
                        }
                        // The timer stops on its first tick whether or not it reloaded.
                        dt.Stop();
                    };
                    dt.Start();
                }
                // Any exception from building the Uri or from Navigate is caught and discarded,
                // leaving the current page in place.
                webBrowser.Navigate(new Uri(url));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ordinary navigation, as opposed to a refresh; addresses that match the host path arm the
        /// delayed reload.
        /// </summary>
        private void WebNavigate(string url)
        {
            WebNavigate(url, false);
        }
        #endregion

        #region 收藏夹操作
        /// <summary>
        /// Each open overlay panel is closed with its slide-out animation and the back press is
        /// cancelled so the page stays; if several panels are visible at once, one press closes all
        /// of them. With no panel open the press goes through to normal page navigation.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // While a favorite's context menu is open the favorites panel is left as it is on this
            // press.
            if (FavoritesPanel.Visibility == System.Windows.Visibility.Visible && !isContextMenuLoaded)
            {
                SlideOutFavoritesPanel.Begin();
                ApplicationBar.IsVisible = true;
                e.Cancel = true;
            }
            if (FavoriteDetailPanel.Visibility == System.Windows.Visibility.Visible)
            {
                SlideOutFavoriteDetailPanel.Begin();
                ApplicationBar.IsVisible = true;
                e.Cancel = true;
            }
            if (RecommendationPanel.Visibility == System.Windows.Visibility.Visible)
            {
                SlideOutRecommendationPanel.Begin();
                ApplicationBar.IsVisible = true;
                e.Cancel = true;
            }
            // Backing out of the save panel drops the pending download, the same as the Cancel
            // button.
            if (SaveFilePanel.Visibility == System.Windows.Visibility.Visible)
            {
                fileDownloadTask = null;
                SlideOutSaveFilePanel.Begin();
                ApplicationBar.IsVisible = true;
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Choosing a favorite closes the panel and navigates to its URL; clearing the selection
        /// lets the same entry be chosen again.
        /// </summary>
        private void FavoriteListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SlideOutFavoritesPanel.Begin();
            ApplicationBar.IsVisible = true;
            if (FavoriteListBox.SelectedItem != null)
            {
                WebsiteInfo webfavorite = FavoriteListBox.SelectedItem as WebsiteInfo;
                WebNavigate(webfavorite.URL);
                // Clearing the selection raises this handler again with no selected item; the null
                // check above makes that second call only replay the close animation and restore
                // the bar.
                FavoriteListBox.SelectedItem = null;
            }
        }

        /// <summary>
        /// Validates the two fields, adds, renames or updates a favorite, rebinds the list, saves
        /// the settings and closes the panel.
        /// </summary>
        private void SaveFavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            string name = FavoriteNameTextBox.Text;
            string url = FavoriteURLTextBox.Text;

            // A blank field is cleared and focused and the panel stays open, so nothing is saved
            // until both fields have text.
            if (string.IsNullOrWhiteSpace(name))
            {
                FavoriteNameTextBox.Text = "";
                FavoriteNameTextBox.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(url))
            {
                FavoriteURLTextBox.Text = "";
                FavoriteURLTextBox.Focus();
                return;
            }

            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                url = "http://" + url;
            }

            // In add mode an exact, case-sensitive match on URL renames the existing favorite
            // instead of adding a duplicate; otherwise a new entry is appended.
            if (currentFavorite == null)
            {
                bool found = false;
                foreach (WebsiteInfo temp in websites.Favorites)
                {
                    if (url.Equals(temp.URL))
                    {
                        temp.Name = name;
                        found = true;
                        FlashOneMessage(AppResources.Websites_FavoriteAlreadyExists);
                        break;
                    }
                }
                if (!found)
                {
                    WebsiteInfo webfavorite = new WebsiteInfo(name, url);
                    websites.Favorites.Add(webfavorite);
                    FlashOneMessage(String.Format(AppResources.Websites_FavoriteAdded, name));
                }
            }
            else
            {
                currentFavorite.Name = name;
                currentFavorite.URL = url;
                FlashOneMessage(AppResources.Websites_FavoriteUpdated);
            }

            // 通知List刷新
            FavoriteListBox.ItemsSource = null;
            // Setting the source to null and back makes the list re-read the collection, which
            // picks up name changes that do not raise change notifications.
            FavoriteListBox.ItemsSource = websites.Favorites;

            // 保存
            SettingHelper.SetWebsites(websites);
            // The settings are written before the panel closes, so both adds and edits are stored
            // even if the user leaves the page right away.
            SlideOutFavoriteDetailPanel.Begin();
            ApplicationBar.IsVisible = true;
        }

        /// <summary>
        /// Like the menu recommendation, but the second body line is the current page address
        /// instead of a localized line.
        /// </summary>
        private void RecommendFavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EmailComposeTask emailComposeTask = new EmailComposeTask();
                emailComposeTask.To = TxtReaderUtilities.SUPPORT_EMAIL;
                emailComposeTask.Subject = string.Format(AppResources.Websites_RecommendEmailTitle);
                emailComposeTask.Body = AppResources.Websites_RecommendEmailLine1 + "\r\n" + (Application.Current as App).WebCurrent.AbsoluteUri;
                emailComposeTask.Show();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Closes the detail panel without touching the favorites or currentFavorite.
        /// </summary>
        private void CancelFavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            SlideOutFavoriteDetailPanel.Begin();
            ApplicationBar.IsVisible = true;
        }

        /// <summary>
        /// These two handlers keep isContextMenuLoaded in step with the context menu's life, for
        /// OnBackKeyPress.
        /// </summary>
        private void FavoriteContextMenu_Loaded(object sender, RoutedEventArgs e)
        {
            isContextMenuLoaded = true;
        }
        private void FavoriteContextMenu_Unloaded(object sender, RoutedEventArgs e)
        {
            isContextMenuLoaded = false;
        }

        private void FavoriteEditContextMenu_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's DataContext is the favorite bound to the list row it was opened on;
            // anything else gives null and the click does nothing.
            WebsiteInfo webfavorite = (sender as MenuItem).DataContext as WebsiteInfo;
            if (webfavorite != null)
            {
                FavoriteNameTextBox.Text = webfavorite.Name;
                FavoriteURLTextBox.Text = webfavorite.URL;
                FavoriteDetailTitleTextBlock.Text = AppResources.Websites_EditFavoriteTitle;
                // Setting currentFavorite switches SaveFavoriteButton_Click to update mode for
                // this entry, and the favorites panel is swapped for the detail panel.
                currentFavorite = webfavorite;
                ApplicationBar.IsVisible = false;
                SlideOutFavoritesPanel.Begin();
                SlideInFavoriteDetailPanel.Begin();
            }
        }

        /// <summary>
        /// Removes the entry from the bound collection in the shared settings object; the list
        /// updates from that same collection.
        /// </summary>
        private void FavoriteDeleteContextMenu_Click(object sender, RoutedEventArgs e)
        {
            WebsiteInfo webfavorite = (sender as MenuItem).DataContext as WebsiteInfo;
            if (webfavorite != null)
            {
                websites.Favorites.Remove(webfavorite);
            }
        }

        private void FavoriteNameTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            FavoriteNameTextBox.SelectAll();
        }

        /// <summary>
        /// Enter in either favorite field moves focus to the Save button instead of saving, and
        /// does not trigger the save.
        /// </summary>
        private void FavoriteNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SaveFavoriteButton.Focus();
            }
        }

        private void FavoriteURLTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            FavoriteURLTextBox.SelectAll();
        }

        private void FavoriteURLTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SaveFavoriteButton.Focus();
            }
        }

        /// <summary>
        /// Same select, navigate and clear-selection pattern as the favorites list, using the
        /// recommendation's URL.
        /// </summary>
        private void RecommendationListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SlideOutRecommendationPanel.Begin();
            ApplicationBar.IsVisible = true;
            if (RecommendationListBox.SelectedItem != null)
            {
                WebsiteRecommendation webrec = RecommendationListBox.SelectedItem as WebsiteRecommendation;
                WebNavigate(webrec.URL);
                RecommendationListBox.SelectedItem = null;
            }
        }
        #endregion

        /// <summary>
        /// Selecting the text also clears any earlier validation message.
        /// </summary>
        private void FileNameTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            FileNameTextBox.SelectAll();
            FileNameAlertTextBox.Text = "";
        }

        private void FileNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SaveFileButton.Focus();
                // Marking the key handled stops the Enter from being processed further by the text
                // box.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Queues the pending download under the name in the box once it passes validation; a
        /// rejected name leaves the panel open with a corrected suggestion.
        /// </summary>
        private void SaveFileButton_Click(object sender, RoutedEventArgs e)
        {
            if (ValidateFileName(FileNameTextBox.Text.Trim()))
            {
                if (fileDownloadTask != null)
                {
                    // The confirmed, trimmed name replaces the title proposed by the probe.
                    fileDownloadTask.Title = FileNameTextBox.Text.Trim();
                    Downloader downloader = Downloader.Singleton;
                    // The task, still holding the probe's response, is handed to the shared
                    // Downloader; this page keeps no further link to it beyond the field.
                    downloader.AppendTask(fileDownloadTask);
                    FlashOneMessage(string.Format(AppResources.Websites_DownloadAdded, fileDownloadTask.Title));
                }

                SlideOutSaveFilePanel.Begin();
                ApplicationBar.IsVisible = true;
            }
        }

        /// <summary>
        /// Returns false and shows a message for an empty name, a name containing any of the eight
        /// listed characters, or a name longer than FileHelper.MaxFileNameLength; for the last two
        /// it also rewrites the box with a corrected name, so a second tap on Save can accept it.
        /// </summary>
        private bool ValidateFileName(string filename)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                FileNameAlertTextBox.Text = AppResources.Websites_FileNameMissing;
                return false;
            }
            // The message lists the same eight characters that are tested here.
            if (filename.Contains("/") ||
                filename.Contains(":") ||
                filename.Contains("*") ||
                filename.Contains("?") ||
                filename.Contains("\\") ||
                filename.Contains("<") ||
                filename.Contains(">") ||
                filename.Contains("|"))
            {
                FileNameAlertTextBox.Text = AppResources.Websites_InvalidFileNameChar + "\r\n/ : * ? \\ < > |";
                FileNameTextBox.Text = FileHelper.FilterInvalidCharFromFileName(filename);
                return false;
            }
            // An over-long name is cut to exactly MaxFileNameLength characters; for example with a
            // limit of 50 a 60-character name keeps its first 50.
            if (filename.Length > FileHelper.MaxFileNameLength)
            {
                FileNameAlertTextBox.Text = string.Format(AppResources.Websites_FileNameTooLong, FileHelper.MaxFileNameLength);
                FileNameTextBox.Text = filename.Substring(0, FileHelper.MaxFileNameLength);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Drops the pending download and closes the save panel, the same as pressing back while it
        /// is open.
        /// </summary>
        private void CancelFileButton_Click(object sender, RoutedEventArgs e)
        {
            fileDownloadTask = null;
            SlideOutSaveFilePanel.Begin();
            ApplicationBar.IsVisible = true;
        }
    }
}
