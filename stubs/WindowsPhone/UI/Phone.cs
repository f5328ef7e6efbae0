// Stand-in for the phone's page model (Microsoft.Phone.Controls, Microsoft.Phone.Shell, System.Windows.Navigation,
// Microsoft.Phone.Tasks): the frame and its pages with navigation and the back stack, orientation, the
// application bar, tiles, launchers, the panorama, the web browser, dialogs and the theme's resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace System.Windows
{
    /// <summary>The phone's dark theme: the resources every page can name.</summary>
    internal static class Theme
    {
        public static readonly ResourceDictionary Resources = new ResourceDictionary();

        static Theme()
        {
            Resources["PhoneFontFamilyNormal"] = new FontFamily("Segoe WP");
            Resources["PhoneFontSizeNormal"] = 20.0;
            Resources["PhoneForegroundBrush"] = new SolidColorBrush(Colors.White);
            Resources["PhoneBackgroundBrush"] = new SolidColorBrush(Colors.Black);
            // The accent and the dark colours are fixed here, whereas on the phone they follow the
            // theme and accent the user chose in settings.
            Resources["PhoneAccentBrush"] = new SolidColorBrush(Color.FromArgb(255, 27, 161, 226));
            Resources["PhoneChromeBrush"] = new SolidColorBrush(Color.FromArgb(255, 31, 31, 31));
            Resources["PhoneTextNormalStyle"] = TextStyle(20, "Segoe WP", Colors.White);
            Resources["PhoneTextSubtleStyle"] = TextStyle(20, "Segoe WP", Color.FromArgb(153, 255, 255, 255));
            Resources["PhoneTextLargeStyle"] = TextStyle(32, "Segoe WP SemiLight", Colors.White);
            Resources["PhoneTextTitle1Style"] = TextStyle(56, "Segoe WP SemiLight", Colors.White);
        }

        private static Style TextStyle(double size, string family, Color foreground)
        {
            Style s = new Style { TargetType = typeof(TextBlock) };
            s.Setters.Add(new Setter { Property = "FontSize", Value = size });
            s.Setters.Add(new Setter { Property = "FontFamily", Value = new FontFamily(family) });
            s.Setters.Add(new Setter { Property = "Foreground", Value = new SolidColorBrush(foreground) });
            s.Setters.Add(new Setter { Property = "Margin", Value = new Thickness(12, 0, 12, 0) });
            return s;
        }
    }
}

namespace Microsoft.Phone
{
    /// <summary>A dialog on top of the app (message box, notification box, picker) waiting for the user's choice.</summary>
    public class Dialog
    {
        internal string Title;
        internal string Message;
        internal List<string> Choices;
        internal Action<int> Chosen;
        internal bool ClosesOnBack;

        public override string ToString()
        {
            string s = "dialog: " + Title + (string.IsNullOrEmpty(Message) ? "" : " | " + Message);
            for (int i = 0; i < Choices.Count; i++) s += "\n  [" + i + "] " + Choices[i];
            return s;
        }
    }

    internal static class Dialogs
    {
        public static readonly List<Dialog> Open = new List<Dialog>();

        public static void Show(string title, string message, List<string> choices, Action<int> chosen, bool closesOnBack = false)
        {
            Open.Add(new Dialog { Title = title, Message = message, Choices = choices, Chosen = chosen, ClosesOnBack = closesOnBack });
        }

        /// <summary>Shows a dialog and runs the UI loop until the user chooses (a message box blocks its caller).</summary>
        public static int ShowModal(string title, string message, List<string> choices)
        {
            int result = -1;
            Show(title, message, choices, i => result = i);
            Dispatcher.Current.PushFrame(() => result >= 0);
            return result;
        }

        public static void Answer(int choice)
        {
            Dialog d = Open[Open.Count - 1];
            if (choice < 0 || choice >= d.Choices.Count) throw new ArgumentException("no choice " + choice);
            Open.Remove(d);
            d.Chosen(choice);
        }

        /// <summary>The back key: a picker closes without a choice, any other dialog takes its last choice.</summary>
        public static void Back()
        {
            Dialog d = Open[Open.Count - 1];
            if (d.ClosesOnBack) Open.Remove(d);
            else Answer(d.Choices.Count - 1);
        }
    }
}

namespace System.Windows.Navigation
{
    public enum NavigationMode
    {
        New,
        Back
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri)
        {
            Content = content;
            Uri = uri;
        }

        public object Content { get; private set; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; internal set; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        public Uri Uri { get; internal set; }
        public Exception Exception { get; internal set; }
        public bool Handled { get; set; }
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> query)
        {
            QueryString = query;
        }

        public IDictionary<string, string> QueryString { get; private set; }
    }

    public sealed class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool Navigate(Uri source)
        {
            return frame.Navigate(source);
        }

        public void GoBack()
        {
            frame.GoBack();
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation
    {
        None = 0,
        Portrait = 1,
        Landscape = 2,
        PortraitUp = 5,
        PortraitDown = 9,
        LandscapeLeft = 18,
        LandscapeRight = 34
    }

    public enum SupportedPageOrientation
    {
        Portrait = 1,
        Landscape = 2,
        PortraitOrLandscape = 3
    }

    public class OrientationChangedEventArgs : EventArgs
    {
        public OrientationChangedEventArgs(PageOrientation orientation)
        {
            Orientation = orientation;
        }

        public PageOrientation Orientation { get; private set; }
    }

    public class PhoneApplicationPage : UserControl
    {
        private SupportedPageOrientation supported = SupportedPageOrientation.Portrait;

        internal NavigationService Service;
        internal PhoneApplicationFrame Frame;
        internal IDictionary<string, string> Query = new Dictionary<string, string>();

        public IApplicationBar ApplicationBar { get; set; }

        public NavigationService NavigationService
        {
            get { return Frame == null ? null : (Service ?? (Service = new NavigationService(Frame))); }
        }

        public NavigationContext NavigationContext
        {
            get { return new NavigationContext(Query); }
        }

        public PageOrientation Orientation { get; set; } = PageOrientation.Portrait;

        public SupportedPageOrientation SupportedOrientations
        {
            get { return supported; }
            set
            {
                supported = value;
                if (Frame != null) Frame.UpdateOrientation();
            }
        }

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected virtual void OnBackKeyPress(CancelEventArgs e) { }
        protected virtual void OnOrientationChanged(OrientationChangedEventArgs e) { }

        internal void CallNavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
        internal void CallNavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
        internal void CallBackKeyPress(CancelEventArgs e) { OnBackKeyPress(e); }

        internal void ChangeOrientation(PageOrientation orientation)
        {
            if (orientation == Orientation) return;
            Orientation = orientation;
            OnOrientationChanged(new OrientationChangedEventArgs(orientation));
        }
    }

    public class PhoneApplicationFrame : ContentControl
    {
        internal readonly List<KeyValuePair<Uri, PhoneApplicationPage>> BackStack = new List<KeyValuePair<Uri, PhoneApplicationPage>>();
        internal Uri CurrentSource;

        /// <summary>The frame the app created: the phone navigates it to the start page.</summary>
        internal static PhoneApplicationFrame Current;

        /// <summary>Host: which way the user holds the phone.</summary>
        internal bool DeviceLandscape;

        /// <summary>Host: set when the app has gone back from its first page.</summary>
        internal bool Closed;

        public PhoneApplicationFrame()
        {
            Current = this;
        }

        public bool CanGoBack
        {
            get { return BackStack.Count > 0; }
        }

        public bool Navigate(Uri source)
        {
            // The call always returns true, and a URI with no page makes Create throw
            // InvalidOperationException when the queued call runs; the phone's frame reports that
            // through its NavigationFailed event instead.
            Dispatcher.BeginInvoke(() => Show(source, null, NavigationMode.New));
            return true;
        }

        public void GoBack()
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (BackStack.Count == 0) return;
                KeyValuePair<Uri, PhoneApplicationPage> back = BackStack[BackStack.Count - 1];
                BackStack.RemoveAt(BackStack.Count - 1);
                Show(back.Key, back.Value, NavigationMode.Back);
            });
        }

        internal PhoneApplicationPage Page
        {
            get { return Content as PhoneApplicationPage; }
        }

        private void Show(Uri source, PhoneApplicationPage page, NavigationMode mode)
        {
            PhoneApplicationPage old = Page;
            if (page == null) page = Create(source);
            if (old != null)
            {
                old.CallNavigatedFrom(new NavigationEventArgs(page, source) { NavigationMode = mode });
                if (mode == NavigationMode.New) BackStack.Add(new KeyValuePair<Uri, PhoneApplicationPage>(CurrentSource, old));
            }
            CurrentSource = source;
            page.Frame = this;
            page.Query = Query(source);
            Content = page;
            UpdateOrientation();
            page.CallNavigatedTo(new NavigationEventArgs(page, source) { NavigationMode = mode });
        }

        private static IDictionary<string, string> Query(Uri uri)
        {
            Dictionary<string, string> q = new Dictionary<string, string>();
            string s = uri.OriginalString;
            int mark = s.IndexOf('?');
            if (mark < 0) return q;
            foreach (string pair in s.Substring(mark + 1).Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) q[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            return q;
        }

        /// <summary>Finds the page whose XAML has the URI's file name, in a folder named Pages.</summary>
        private static PhoneApplicationPage Create(Uri uri)
        {
            string path = uri.OriginalString.Split('?')[0];
            Assembly app = Application.Current.GetType().Assembly;
            string resource = app.GetManifestResourceNames().FirstOrDefault(n => ("/" + n).EndsWith(path, StringComparison.OrdinalIgnoreCase));
            if (resource == null) throw new InvalidOperationException("No XAML page at " + path);
            using (Stream s = app.GetManifestResourceStream(resource))
            {
                string cls = XDocument.Load(s).Root.Attribute(XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml")).Value;
                return (PhoneApplicationPage)Activator.CreateInstance(app.GetType(cls));
            }
        }

        /// <summary>Host: the user pressed the back key.</summary>
        internal void BackKey()
        {
            PhoneApplicationPage page = Page;
            CancelEventArgs e = new CancelEventArgs();
            if (page != null) page.CallBackKeyPress(e);
            if (e.Cancel) return;
            if (CanGoBack)
            {
                GoBack();
            }
            else
            {
                if (page != null) page.CallNavigatedFrom(new NavigationEventArgs(null, new Uri("app://external/", UriKind.Absolute)) { NavigationMode = NavigationMode.Back });
                Closed = true;
            }
        }

        internal void UpdateOrientation()
        {
            PhoneApplicationPage page = Page;
            if (page == null) return;
            bool landscape = page.SupportedOrientations == SupportedPageOrientation.Landscape
                || (page.SupportedOrientations == SupportedPageOrientation.PortraitOrLandscape && DeviceLandscape);
            Size screen = landscape ? new Size(800, 480) : new Size(480, 800);
            if (!screen.Equals(LayoutManager.ScreenSize))
            {
                LayoutManager.ScreenSize = screen;
                InvalidateAll(this);
                // a page on the screen is laid out at its new size before it hears of the turn
                if (page.IsLoaded) LayoutManager.Update();
            }
            // Only LandscapeLeft and PortraitUp are ever given here, whereas the phone also
            // reports LandscapeRight and PortraitDown as the device is turned.
            page.ChangeOrientation(landscape ? PageOrientation.LandscapeLeft : PageOrientation.PortraitUp);
        }

        private static void InvalidateAll(UIElement e)
        {
            e.InvalidateMeasure();
            foreach (UIElement c in e.VisualChildren) InvalidateAll(c);
        }
    }

    /// <summary>Shows one item at a time, the full width of the screen; a swipe moves to the next or previous one.</summary>
    public class Panorama : ItemsControl
    {
        public object Title { get; set; }

        public int SelectedIndex { get; private set; }

        /// <summary>Host: the user swiped.</summary>
        internal void Move(int by)
        {
            int count = Containers.Count;
            if (count == 0) return;
            SelectedIndex = ((SelectedIndex + by) % count + count) % count;
            VisualChildren[0].InvalidateArrange();
        }

        internal override Panel CreatePanel()
        {
            return new PanoramaPanel { Owner = this };
        }

        private class PanoramaPanel : Panel
        {
            internal Panorama Owner;

            protected override Size MeasureOverride(Size availableSize)
            {
                foreach (UIElement item in VisualChildren) item.Measure(availableSize);
                return availableSize;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                for (int i = 0; i < VisualChildren.Count; i++)
                {
                    // Each item takes the whole width here, and the title and headers are not
                    // drawn; the phone's panorama draws them and leaves part of the next item in
                    // view.
                    VisualChildren[i].Arrange(new Rect((i - Owner.SelectedIndex) * finalSize.Width, 0, finalSize.Width, finalSize.Height));
                }
                return finalSize;
            }
        }
    }

    public class PanoramaItem : ContentControl
    {
        public object Header { get; set; }
    }

    public class NavigatingEventArgs : CancelEventArgs
    {
        public NavigatingEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }
    }

    /// <summary>Loads pages over HTTP (through the phone's proxy) and shows their title and text; runs no script.</summary>
    public class WebBrowser : Control
    {
        private int navigations;

        /// <summary>
        /// The value is only stored: no script runs whatever it is, while on the phone it turns
        /// scripting in the page on or off.
        /// </summary>
        public bool IsScriptEnabled { get; set; }

        public Uri Source { get; private set; }

        /// <summary>What the page shows: its title and text.</summary>
        internal string PageText { get; private set; }

        public event EventHandler<NavigatingEventArgs> Navigating;
        public event EventHandler<NavigationEventArgs> Navigated;
        public event LoadCompletedEventHandler LoadCompleted;
        public event NavigationFailedEventHandler NavigationFailed;

        public void Navigate(Uri uri)
        {
            NavigatingEventArgs e = new NavigatingEventArgs(uri);
            if (Navigating != null) Navigating(this, e);
            if (e.Cancel) return;
            Dispatcher dispatcher = Dispatcher;
            int navigation = ++navigations;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.BeginGetResponse(r =>
            {
                string text = null;
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(r))
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string body = reader.ReadToEnd();
                        text = response.ContentType != null && response.ContentType.Contains("html") ? Summary(body) : body.Substring(0, Math.Min(body.Length, 400));
                    }
                }
                catch (WebException)
                {
                }
                dispatcher.BeginInvoke(() =>
                {
                    // a newer navigation has taken the browser's place
                    if (navigation != navigations) return;
                    if (text == null)
                    {
                        PageText = "(cannot open the page)";
                        // Exception is left null here, unlike the phone, which passes the error
                        // that stopped the page.
                        if (NavigationFailed != null) NavigationFailed(this, new NavigationFailedEventArgs { Uri = uri });
                        return;
                    }
                    Source = uri;
                    PageText = text;
                    if (Navigated != null) Navigated(this, new NavigationEventArgs(null, uri));
                    if (LoadCompleted != null) LoadCompleted(this, new NavigationEventArgs(null, uri));
                });
            }, null);
        }

        private static string Summary(string html)
        {
            string title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value;
            List<string> links = Regex.Matches(html, "<a [^>]*href=\"([^\"]+)\"[^>]*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                .Cast<Match>().Select(m => Regex.Replace(m.Groups[2].Value, "<[^>]*>", "").Trim() + " <" + m.Groups[1].Value + ">").ToList();
            return title.Trim() + (links.Count == 0 ? "" : "\n  links: " + string.Join("\n         ", links));
        }
    }
}

namespace System.Windows.Navigation
{
    public delegate void LoadCompletedEventHandler(object sender, NavigationEventArgs e);
    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);
}

namespace Microsoft.Phone.Shell
{
    public interface IApplicationBar
    {
        bool IsVisible { get; set; }
        bool IsMenuEnabled { get; set; }
        double Opacity { get; set; }
        IList Buttons { get; }
        IList MenuItems { get; }
    }

    public interface IApplicationBarMenuItem
    {
        bool IsEnabled { get; set; }
        string Text { get; set; }
        event EventHandler Click;
    }

    [ContentProperty("Buttons")]
    public class ApplicationBar : IApplicationBar
    {
        public ApplicationBar()
        {
            IsVisible = true;
            Buttons = new ArrayList();
            MenuItems = new ArrayList();
        }

        public bool IsVisible { get; set; }
        public bool IsMenuEnabled { get; set; }
        public double Opacity { get; set; }
        public IList Buttons { get; private set; }
        public IList MenuItems { get; private set; }
    }

    public class ApplicationBarMenuItem : IApplicationBarMenuItem
    {
        public ApplicationBarMenuItem()
        {
            IsEnabled = true;
        }

        public ApplicationBarMenuItem(string text) : this()
        {
            Text = text;
        }

        public bool IsEnabled { get; set; }
        public string Text { get; set; }
        public event EventHandler Click;

        /// <summary>Host: the user tapped it.</summary>
        internal void PerformClick()
        {
            if (Click != null) Click(this, EventArgs.Empty);
        }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public ApplicationBarIconButton()
        {
        }

        public ApplicationBarIconButton(Uri iconUri)
        {
            IconUri = iconUri;
        }

        public Uri IconUri { get; set; }
    }

    public static class SystemTray
    {
        /// <summary>
        /// Both calls do nothing here: the value given is dropped and GetIsVisible always returns
        /// false, while the phone keeps the value set for each page and returns it.
        /// </summary>
        public static void SetIsVisible(DependencyObject element, bool isVisible) { }
        public static bool GetIsVisible(DependencyObject element) { return false; }
    }

    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    public class StandardTileData : ShellTileData
    {
        public Uri BackgroundImage { get; set; }
        public int? Count { get; set; }
        public string BackTitle { get; set; }
        public Uri BackBackgroundImage { get; set; }
        public string BackContent { get; set; }
    }

    /// <summary>The tiles on the phone's start screen; the first is the app's own. They are kept beside the app's storage.</summary>
    public sealed class ShellTile
    {
        private ShellTile(Uri uri, string title)
        {
            NavigationUri = uri;
            Title = title;
        }

        public Uri NavigationUri { get; private set; }

        internal string Title { get; private set; }

        internal static string FilePath
        {
            get { return System.IO.IsolatedStorage.IsolatedStorageFile.RootPath.TrimEnd('/', '\\') + ".tiles"; }
        }

        public static IEnumerable<ShellTile> ActiveTiles
        {
            get
            {
                List<ShellTile> tiles = new List<ShellTile> { new ShellTile(new Uri("/", UriKind.Relative), "READU") };
                if (File.Exists(FilePath))
                {
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        string[] parts = line.Split('\t');
                        tiles.Add(new ShellTile(new Uri(parts[1], UriKind.Relative), parts[0]));
                    }
                }
                return tiles;
            }
        }

        public static void Create(Uri navigationUri, ShellTileData initialData)
        {
            if (ActiveTiles.Any(t => t.NavigationUri.OriginalString == navigationUri.OriginalString)) throw new InvalidOperationException("Tiles can only be created once for each unique Uri");
            // The app stays in front after pinning, whereas on the phone creating a tile moves to
            // the start screen and sends the app to the background.
            File.AppendAllText(FilePath, initialData.Title + "\t" + navigationUri.OriginalString + "\n");
            Microsoft.Phone.PhoneEvents.Report("tile pinned: " + initialData.Title);
        }

        public void Update(ShellTileData data)
        {
            // The change is only reported: the stored title is not rewritten, so ActiveTiles still
            // lists the old one, unlike the phone, which updates the tile.
            StandardTileData s = data as StandardTileData;
            Microsoft.Phone.PhoneEvents.Report("tile updated: " + data.Title + (s != null && !string.IsNullOrEmpty(s.BackContent) ? " / back: " + s.BackContent : ""));
        }

        public void Delete()
        {
            List<string> keep = File.ReadAllLines(FilePath).Where(l => l.Split('\t')[1] != NavigationUri.OriginalString).ToList();
            File.WriteAllLines(FilePath, keep);
            Microsoft.Phone.PhoneEvents.Report("tile unpinned: " + Title);
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    public enum MarketplaceContentType
    {
        Applications = 1,
        Music = 2
    }

    public enum TaskResult
    {
        None,
        OK,
        Cancel
    }

    public class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        public void Show()
        {
            // The launch is only reported and the app keeps running; on the phone the mail app
            // opens and this app goes to the background, as it does for the store and browser
            // tasks below.
            PhoneEvents.Report("launch: email to " + To + " subject \"" + Subject + "\"" + (Body == null ? "" : " body \"" + Body.Replace("\r\n", " / ") + "\""));
        }
    }

    public class MarketplaceDetailTask
    {
        public MarketplaceContentType ContentType { get; set; }

        public void Show()
        {
            PhoneEvents.Report("launch: store page of this app (" + ContentType + ")");
        }
    }

    public class MarketplaceReviewTask
    {
        public void Show()
        {
            PhoneEvents.Report("launch: store review of this app");
        }
    }

    public class WebBrowserTask
    {
        public Uri Uri { get; set; }
        public string URL { get; set; }

        public void Show()
        {
            PhoneEvents.Report("launch: web browser " + (Uri != null ? Uri.OriginalString : URL));
        }
    }

    public class TaskEventArgs : EventArgs
    {
        public TaskResult TaskResult { get; internal set; }
    }

    public class PhotoResult : TaskEventArgs
    {
        public Stream ChosenPhoto { get; internal set; }
    }

    /// <summary>Asks the user for a picture: the host's `choose FILE` answers with a file, `back` cancels.</summary>
    public class PhotoChooserTask
    {
        internal static PhotoChooserTask Waiting;

        public event EventHandler<PhotoResult> Completed;

        public void Show()
        {
            Waiting = this;
            PhoneEvents.Report("launch: photo chooser (choose FILE)");
        }

        internal void Complete(string file)
        {
            Waiting = null;
            PhotoResult r = file == null ? new PhotoResult { TaskResult = TaskResult.Cancel } : new PhotoResult { TaskResult = TaskResult.OK, ChosenPhoto = new MemoryStream(File.ReadAllBytes(file)) };
            if (Completed != null) Completed(this, r);
        }
    }
}
