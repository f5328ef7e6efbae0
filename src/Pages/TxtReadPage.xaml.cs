/*
 * Shows a plain-text book as a swipeable reading page, with jumps, display settings, bookmarks and
 * a translate-and-speak panel. Three page grids sit side by side inside BookGrid on BookCanvas. A
 * Canvas.Left of minus one canvas width shows the middle column, and each page turn animates that
 * offset, then rotates the grid, text-block and PageInfo references so the "center" fields always
 * hold the current page. Each text block raises TextRenderingCompleted, whose handlers turn the
 * rendered byte length into a page range; the center handler then also loads the neighbouring
 * pages from the reader. OnNavigatedTo must open the reader from the "path" query value first;
 * ReadText then rebuilds everything from the reader's current position, and every jump calls
 * preJump beforehand so Back can return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using TXTReader.Model;
using TXTReader.Reader;
using TXTReader.Translation;
using Microsoft.Phone.Shell;
using TXTReader.Resources;
using Tomers.Phone.Controls;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Microsoft.Advertising.Mobile.UI;
using System.Threading;
using TXTReader.Controls;
using Microsoft.Xna.Framework.Audio;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Windows.Navigation;

namespace TXTReader.Pages
{
    public partial class TxtReadPage : PhoneApplicationPage
    {
        /// <summary>
        /// Page start offsets saved before each jump, popped by BackButton_Click. preJump skips the
        /// push when the top already equals the current page start, so several jumps made from the
        /// same page leave one entry, not several.
        /// </summary>
        private Stack<long> jumpHistory = new Stack<long>();
        /// <summary>
        /// Opened in OnNavigatedTo and closed and set to null in OnNavigatedFrom. The rendering
        /// handlers and paging methods test it for null, so a render finishing after the page is
        /// left does nothing.
        /// </summary>
        private TxtReader reader;
        private string filename;

        /// <summary>
        /// Kept as fields so later code can enable, relabel or remove these items. Some methods
        /// also reach them by position in the bar, so BuildApplicationBar's add order matters.
        /// </summary>
        private ApplicationBarIconButton BackButton;
        private ApplicationBarIconButton GotoButton;
        private ApplicationBarIconButton DisplayButton;
        private ApplicationBarIconButton AutoFormatButton;
        private ApplicationBarMenuItem BookmarkMenuItem;
        private ApplicationBarMenuItem LockMenuItem;
        private ApplicationBarMenuItem BingTranslatorMenuItem;
        private ApplicationBarMenuItem TapZoneItem;
        private ApplicationBarMenuItem SleepMenuItem;

        /// <summary>
        /// Values for the five line-height buttons. HighlightSelectedLineHeight compares the saved
        /// line height with these using exact equality, so only a saved value equal to one of them
        /// gets a button highlighted.
        /// </summary>
        private static double ExtraSmallLineHeight = 1.0;
        private static double SmallLineHeight = 30.0;
        private static double MediumLineHeight = 40.0;
        private static double LargeLineHeight = 50.0;
        private static double ExtraLargeLineHeight = 60.0;
        /// <summary>
        /// Previous, current and next page. Left and right are null when there is no page in that
        /// direction or before the center has rendered; dragging, GoNext and GoPrevious treat null
        /// as "cannot move that way".
        /// </summary>
        private PageInfo pageInfoLeft;
        private PageInfo pageInfoCenter;
        private PageInfo pageInfoRight;
        /// <summary>
        /// These fields name roles (previous, current, next), not fixed XAML elements: paging
        /// rotates the same three blocks and grids among them. In the constructor they start as
        /// elements 1, 2 and 3.
        /// </summary>
        private BoundedTextBlock pageBoundedTextBlockLeft = null;
        private BoundedTextBlock pageBoundedTextBlockCenter = null;
        private BoundedTextBlock pageBoundedTextBlockRight = null;
        private Grid pageGridLeft = null;
        private Grid pageGridCenter = null;
        private Grid pageGridRight = null;
        /// <summary>
        /// Speech audio for the current selection. It is disposed and cleared whenever the
        /// selection changes, so the play button fetches fresh speech for the new text.
        /// </summary>
        private SoundEffectInstance speakingAudio;
        /// <summary>
        /// Last selection seen by SnapPageTextBox_SelectionChanged, used to decide whether a new
        /// selection needs a new translation; null means the next non-blank selection always
        /// translates.
        /// </summary>
        private string previousSelectedTranslationText;
        /// <summary>
        /// Which gesture opens the translator. The initial value accepts both hold and upward
        /// swipe, and OnNavigatedTo replaces it with the saved preference.
        /// </summary>
        private BingTranslatorGestureTypeEnum bingGesture = BingTranslatorGestureTypeEnum.tap_hold_or_swipe_up;
        /// <summary>
        /// BookGrid's Canvas.Left when a drag starts; DragCompleted subtracts it from the final
        /// value to get the drag's distance and direction.
        /// </summary>
        private double oldBookLeftProperty;
        /// <summary>
        /// Times of the last finished forward and backward turns. A turn less than one second after
        /// the previous one in the same direction skips the slide animation. MinValue makes the
        /// first turn always animate.
        /// </summary>
        private DateTime lastGoNextDateTime = DateTime.MinValue;
        private DateTime lastGoPreviousDateTime = DateTime.MinValue;
        /// <summary>
        /// Set when the page is opened with an "af" query value. It keeps the auto-format button's
        /// icon code and the auto-format reminder from running.
        /// </summary>
        private bool hideAutoFormatButton = false;
        /// <summary>
        /// True from the start of a turn until PrepareNextPage or PreparePreviousPage finishes.
        /// GoNext and GoPrevious refuse to start another turn meanwhile, so a tap during the slide
        /// animation is ignored.
        /// </summary>
        private bool isMoving = false;

        /// <summary>
        /// Builds the app bar, enables tilt, shows the ad control only in trial mode, hooks the
        /// slider mouse handlers and binds the three page roles to their XAML elements. Reading
        /// itself starts from the Loaded event, because ReadText copies BookCanvas's actual size
        /// into the page grids.
        /// </summary>
        public TxtReadPage()
        {
            InitializeComponent();

            BuildApplicationBar();

            TiltEffect.SetIsTiltEnabled(this, true);
            // Registers the custom TiltGrid type so the tilt effect also applies to it, not only
            // to the built-in tiltable controls.
            TiltEffect.TiltableItems.Add(typeof(TiltGrid));
            
            if (TxtReaderUtilities.IsTrial())
            {
                MyAdControl.Visibility = System.Windows.Visibility.Visible;
                AutoFormatReminderButton.Margin = new Thickness(0, 0, 2, -2);
            }
            else
            {
                MyAdControl.Visibility = System.Windows.Visibility.Collapsed;
            }

            // PageLoaded triggers the first ReadText. OnNavigatedTo has already opened the reader
            // by then, and ReadText does nothing while reader is null.
            Loaded += new RoutedEventHandler(PageLoaded);

            // The same three handlers serve both sliders. They are hooked in code here, not
            // through the ValueChanged and LostMouseCapture handlers that appear further down.
            PercentageSlider.MouseEnter += new MouseEventHandler(Slider_MouseEnter);
            PercentageSlider.MouseLeave += new MouseEventHandler(Slider_MouseLeave);
            PercentageSlider.MouseMove += new MouseEventHandler(Slider_MouseMove);
            BrightnessSlider.MouseEnter += new MouseEventHandler(Slider_MouseEnter);
            BrightnessSlider.MouseLeave += new MouseEventHandler(Slider_MouseLeave);
            BrightnessSlider.MouseMove += new MouseEventHandler(Slider_MouseMove);

            // Initial book panel
            pageGridLeft = PageGrid1;
            pageGridCenter = PageGrid2;
            pageGridRight = PageGrid3;
            pageBoundedTextBlockLeft = PageBoundedTextBlock1;
            pageBoundedTextBlockCenter = PageBoundedTextBlock2;
            pageBoundedTextBlockRight = PageBoundedTextBlock3;
            // Each block's completion event is tied to the handler for the role it plays now.
            // PrepareNextPage and PreparePreviousPage detach and re-tie these after rotating
            // roles, so a block always fires the handler for its current role.
            pageBoundedTextBlockCenter.TextRenderingCompleted += new BoundedTextBlock.TextRenderingCompletedHandler(PageBoundedTextBlockCenter_TextRenderingCompleted);
            pageBoundedTextBlockLeft.TextRenderingCompleted += new BoundedTextBlock.TextRenderingCompletedHandler(PageBoundedTextBlockLeft_TextRenderingCompleted);
            pageBoundedTextBlockRight.TextRenderingCompleted += new BoundedTextBlock.TextRenderingCompletedHandler(PageBoundedTextBlockRight_TextRenderingCompleted);
        }

        /// <summary>
        /// Creates the bar with four buttons and five menu items, in an order other methods depend
        /// on. Buttons[0] must be Back (UpdateBackButton), Buttons[3] must be AutoFormat
        /// (EnableTurnOnAutoFormat and EnableTurnOffAutoFormat), and MenuItems[1] must be Lock
        /// (LockOrientation and UnlockOrientation). Removing the last button or the last menu item
        /// in OnNavigatedTo leaves those positions unchanged.
        /// </summary>
        private void BuildApplicationBar()
        {
            ApplicationBar = new ApplicationBar();

            ApplicationBar.IsMenuEnabled = true;
            ApplicationBar.Opacity = 0.95;

            // Create "Back" button
            BackButton = new ApplicationBarIconButton(new Uri("/Images/appbar.previous.rest.png", UriKind.Relative));
            BackButton.Text = AppResources.Reading_GoBackButton;
            BackButton.Click += new EventHandler(BackButton_Click);
            // Disabled at start because jumpHistory is empty; preJump enables it through
            // UpdateBackButton once an offset is pushed.
            BackButton.IsEnabled = false;
            ApplicationBar.Buttons.Add(BackButton);

            // Create "Goto" button
            GotoButton = new ApplicationBarIconButton(new Uri("/Images/appbar.goto.rest.png", UriKind.Relative));
            GotoButton.Text = AppResources.Reading_GotoButton;
            GotoButton.Click += new EventHandler(GotoButton_Click);
            ApplicationBar.Buttons.Add(GotoButton);

            // Create "Display" button
            DisplayButton = new ApplicationBarIconButton(new Uri("/Images/appbar.display.rest.png", UriKind.Relative));
            DisplayButton.Text = AppResources.Reading_DisplayButton;
            DisplayButton.Click += new EventHandler(DisplayButton_Click);
            ApplicationBar.Buttons.Add(DisplayButton);

            // Create "AutoFormat" button
            AutoFormatButton = new ApplicationBarIconButton(new Uri("/Images/appbar.format.rest.png", UriKind.Relative));
            AutoFormatButton.Text = AppResources.Reading_GotoButton;
            AutoFormatButton.Click += new EventHandler(AutoFormatButton_Click);
            ApplicationBar.Buttons.Add(AutoFormatButton);

            // Create "Bookmark" menu item
            BookmarkMenuItem = new ApplicationBarMenuItem(AppResources.Reading_AddBookmarkMenuItem);
            BookmarkMenuItem.Click += new EventHandler(BookmarkMenuItem_Click);
            ApplicationBar.MenuItems.Add(BookmarkMenuItem);

            // Create "Lock" menu item
            LockMenuItem = new ApplicationBarMenuItem(AppResources.Reading_UnlockMenu);
            LockMenuItem.Click += new EventHandler(LockMenuItem_Click);
            ApplicationBar.MenuItems.Add(LockMenuItem);

            // Create "Bing Translator" menu item
            BingTranslatorMenuItem = new ApplicationBarMenuItem(AppResources.Reading_BingTranslatorMenuItem);
            BingTranslatorMenuItem.Click += new EventHandler(BingTranslatorMenuItem_Click);
            ApplicationBar.MenuItems.Add(BingTranslatorMenuItem);

            // Create "Tap Zone" menu item
            TapZoneItem = new ApplicationBarMenuItem(AppResources.Reading_TapZoneMenuItem);
            TapZoneItem.Click += new EventHandler(TapZoneItem_Click);
            ApplicationBar.MenuItems.Add(TapZoneItem);

            // Create "Sleep" menu item
            SleepMenuItem = new ApplicationBarMenuItem(AppResources.Reading_SleepMenuItem);
            SleepMenuItem.Click += new EventHandler(SleepMenuItem_Click);
            ApplicationBar.MenuItems.Add(SleepMenuItem);
        }

        /// <summary>
        /// While a finger is over a slider, LayoutRoot stops hit testing, so page taps and drag
        /// gestures do not fire under it. MouseLeave turns hit testing back on.
        /// </summary>
        private void Slider_MouseEnter(object sender, MouseEventArgs e)
        {
            LayoutRoot.IsHitTestVisible = false;
        }

        private void Slider_MouseLeave(object sender, MouseEventArgs e)
        {
            LayoutRoot.IsHitTestVisible = true;
        }

        /// <summary>
        /// Sets the slider value from the finger position as a fraction of the width times the
        /// range. Example: width 400, X 100, range 0 to 100 gives 25. ValueChanged and
        /// LostMouseCapture react to the value set here.
        /// </summary>
        private void Slider_MouseMove(object sender, MouseEventArgs e)
        {
            Slider slider = sender as Slider;
            slider.Value = (e.GetPosition(slider).X / slider.ActualWidth) * (slider.Maximum - slider.Minimum);
        }

        /// <summary>
        /// Runs the first render once the page is loaded, when BookCanvas has an actual size that
        /// ReadText can give to the page grids.
        /// </summary>
        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            ReadText();
        }

        /// <summary>
        /// Reads settings and query values, opens the book, and restores background, brightness,
        /// title bar, the auto-format button state and the orientation lock. Query keys: "af"
        /// removes the auto-format button, "rts" removes the sleep menu item, and "path" names the
        /// book; without "path" the page goes straight back. If opening the book throws
        /// TxtReaderException, its message is shown and the page also goes back.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Check if need to enable passcode
            if (SettingHelper.IsPasscodeOn() && !(Application.Current as App).IsAuthorized)
            {
                PasscodeControl.Visibility = System.Windows.Visibility.Visible;
                PasscodeControl.IsEnabled = true;
            }

            // Read preference
            this.bingGesture = SettingHelper.GetBingTranslatorGesture();

            try
            {
                string af;
                if (NavigationContext.QueryString.TryGetValue("af", out af))
                {
                    hideAutoFormatButton = true;
                    // The Contains checks keep a repeat arrival on this page instance from
                    // removing an item the bar no longer holds.
                    if (this.ApplicationBar.Buttons.Contains(AutoFormatButton))
                    {
                        this.ApplicationBar.Buttons.Remove(AutoFormatButton);
                    }
                }

                string ss;
                if (this.NavigationContext.QueryString.TryGetValue("rts", out ss))
                {
                    if (this.ApplicationBar.MenuItems.Contains(SleepMenuItem))
                    {
                        this.ApplicationBar.MenuItems.Remove(SleepMenuItem);
                    }
                }

                string navdata;
                if (NavigationContext.QueryString.TryGetValue("path", out navdata))
                {                    
                    // The reader is created before anything else here, because all later steps
                    // read its BookInfo.
                    this.reader = new TxtReader(navdata);
                    SettingHelper.AddFirstInRecentList(this.reader.BookInfo.Path);
                    // Errors from the tile update are caught and dropped, so a tile problem does
                    // not stop the book from opening.
                    try
                    {
                        if (SettingHelper.IsUpdateAppTileOn())
                        {
                            UpdateAppTile();
                        }
                    }
                    catch (Exception) { }

                    // Records that the app was left while reading. OnNavigatedFrom clears this
                    // only when leaving for MainPage.
                    SettingHelper.SaveSetting(SettingHelper.SETTING_IS_LAST_TIME_READING, true);
                    ContentPanel.Background = new SolidColorBrush(SettingHelper.GetReadingBackgroundColor());
                    double lightness = SettingHelper.GetReadingLightness();
                    UpdateBrightness(lightness);

                    this.filename = this.reader.BookInfo.Path;
                    UpdateTitleLayout();
                    RefreshTitleBar();

                    // The button always offers the opposite of the current state: "unformat" while
                    // auto-format is on, "format" while it is off.
                    if (IsAutoFormatOn(this.reader.BookInfo))
                    {
                        EnableTurnOffAutoFormat();
                    }
                    else
                    {
                        EnableTurnOnAutoFormat();
                    }

                    if (SettingHelper.IsReadingOrientationLocked())
                    {
                        LockOrientation();
                    }
                    else
                    {
                        UnlockOrientation();
                    }

                    // First-run order: the tap-zone guide comes first. The auto-format reminder
                    // shows here only once the guide has been seen; otherwise
                    // HideTapZoneImageButton_Click shows it when the guide is dismissed.
                    if (!SettingHelper.HasShownTapZone())
                    {
                        FullScreen();
                        ShowTapZone();
                    }
                    else if (!SettingHelper.HasShownAutoFormatReminder() && !hideAutoFormatButton)
                    {
                        AutoFormatReminderButton.Visibility = System.Windows.Visibility.Visible;
                    }

                    this.TargetLanguageListPicker.ItemsSource = BingTranslator.GetAllTranslationLanguages();
                    this.TargetLanguageListPicker.SelectedItem = BingTranslator.GetTranslationLanguageByCode(SettingHelper.GetTransTargetLanguageCode());
                    // The handler is removed before it is added so repeated visits never subscribe
                    // it twice. Setting SelectedItem before attaching also keeps the restored
                    // choice from being saved back or clearing the output.
                    this.TargetLanguageListPicker.SelectionChanged -= TargetLanguageListPicker_SelectionChanged;
                    this.TargetLanguageListPicker.SelectionChanged += TargetLanguageListPicker_SelectionChanged;
                }
                else
                {
                    NavigationService.GoBack();
                }
            }
            catch (TxtReaderException ex)
            {
                MessageBox.Show(ex.Message);
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Updates the first active tile, which on this platform is the app's primary tile. The
        /// back face shows either a logo with the book title or the book's cover image. The tile
        /// can only load isolated-storage images placed under Shared/ShellContent, so the cover is
        /// copied there under one fixed name, and each update replaces the previous copy.
        /// </summary>
        private void UpdateAppTile()
        {
            IEnumerator<ShellTile> tileEnumerator = ShellTile.ActiveTiles.GetEnumerator();

            if (tileEnumerator.MoveNext())
            {
                ShellTile appTile = tileEnumerator.Current;
                if (appTile != null)
                {
                    Uri backgroundImageUri = null;
                    string backContent = "";
                    // With no cover, the back face uses the bundled logo and puts the book title
                    // in the back content text.
                    if (string.IsNullOrWhiteSpace(reader.BookInfo.CoverImageUri))
                    {
                        backgroundImageUri = new Uri("/Images/icon.logo.dark.png", UriKind.Relative);
                        backContent = TxtReaderUtilities.GetBookTitle(reader.BookInfo);
                    }
                    else
                    {
                        string coverImageSource = reader.BookInfo.CoverImageUri;
                        // The copy keeps the cover's extension: a cover "covers/a.png" goes to
                        // "Shared/ShellContent/apptile_back.png".
                        string destination = @"Shared/ShellContent/apptile_back" + Path.GetExtension(coverImageSource);
                        using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            // Check if the Shared\ShellContent folder exists.
                            if (!store.DirectoryExists(@"Shared\ShellContent"))
                            {
                                store.CreateDirectory(@"Shared\ShellContent");
                            }

                            // Remove .100 if there's .100 in file name and if the original file exists
                            if (coverImageSource.Contains(".100"))
                            {
                                string ext = Path.GetExtension(coverImageSource);
                                if (!string.IsNullOrWhiteSpace(ext))
                                {
                                    string oldFileName = coverImageSource.Substring(0, coverImageSource.Length - ext.Length);
                                    if (oldFileName.EndsWith(".100"))
                                    {
                                        string originalFileName = oldFileName.Substring(0, oldFileName.Length - 4) + ext;
                                        if (store.FileExists(originalFileName))
                                        {
                                            coverImageSource = originalFileName;
                                        }
                                    }
                                }
                            }                                

                            // Copy file            
                            using (IsolatedStorageFileStream source = store.OpenFile(coverImageSource, FileMode.Open, FileAccess.Read))
                            {
                                // Reads the whole cover into memory and writes it out.
                                // FileMode.Create truncates any earlier tile image at the
                                // destination.
                                byte[] buffer = new byte[source.Length];
                                source.Read(buffer, 0, buffer.Length);
                                using (IsolatedStorageFileStream destinationStream = store.OpenFile(destination, FileMode.Create))
                                {
                                    destinationStream.Write(buffer, 0, buffer.Length);
                                }
                            }
                        }
                        // An absolute "isostore:/" URI is how a tile refers to a file in the app's
                        // isolated storage.
                        backgroundImageUri = new Uri("isostore:/" + destination, UriKind.Absolute);
                    }

                    // The front face keeps the bundled logo and a fixed title; a Count of 0 shows
                    // no number on the tile.
                    StandardTileData updateTile = new StandardTileData
                    {
                        Title = "READU",
                        BackgroundImage = new Uri("Images/icon.logo.png", UriKind.Relative),
                        Count = 0,
                        BackTitle = "READU",
                        BackBackgroundImage = backgroundImageUri,
                        BackContent = backContent
                    };

                    appTile.Update(updateTile);
                }
            }
        }

        /// <summary>
        /// Saves the reading state and closes the book on any navigation away. Offset, percentage
        /// and time are saved only when a center page exists, since the saved offset is that page's
        /// start. Setting reader to null makes any rendering handler that fires later return early.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (reader != null)
            {
                if (pageInfoCenter != null && reader.BookInfo != null)
                {
                    BookInfo bookInfo = reader.BookInfo;
                    bookInfo.LastReadFileOffset = pageInfoCenter.PageStartIndex;
                    bookInfo.LastReadPercentage = reader.GetPercentage();
                    bookInfo.LastReadDateTime = DateTime.Now;
                    SettingHelper.SaveSetting(bookInfo.Path, bookInfo);
                }
                reader.Close();
                reader = null;
            }

            if (pageBoundedTextBlockCenter != null)
            {
                (Application.Current as App).MostRecentThumnail = pageBoundedTextBlockCenter.Text;
            }

            // Only going to MainPage clears the "last time reading" flag; going to another page,
            // such as the sleep settings, leaves it set. The null check covers calls made without
            // event arguments.
            if (e != null && e.Uri.OriginalString.Contains("MainPage.xaml"))
            {
                SettingHelper.SaveSetting(SettingHelper.SETTING_IS_LAST_TIME_READING, false);
            }
        }

        /// <summary>
        /// Refreshes title, clock, location and percentage. The clock uses 24-hour "HH:mm", so 9:05
        /// pm shows as 21:05. The "0.##" format keeps at most two decimals: 12.5 shows as "12.5%"
        /// and 40 as "40%".
        /// </summary>
        private void RefreshTitleBar()
        {
            this.TitleTextBlock.Text = TxtReaderUtilities.GetBookTitle(reader.BookInfo);

            this.ClockTextBlock.Text = string.Format("{0:HH:mm}", DateTime.Now);

            this.LocationTextBlock.Text = string.Format(AppResources.Reading_Location, reader.BookInfo.LastReadFileOffset);

            double percentage = reader.GetPercentage();
            this.PercentageSlider.Value = percentage;
            this.PercentageTextBlock.Text = string.Format("{0:0.##}", percentage) + "%";            
        }

        /// <summary>
        /// Shows spacer borders by orientation. Plain Landscape shows both, LandscapeLeft only the
        /// right one, LandscapeRight only the left one, and portrait neither.
        /// </summary>
        private void UpdateTitleLayout()
        {
            if (Orientation == PageOrientation.Landscape)
            {
                TitleLayoutAdjustmentBorderLeft.Visibility = System.Windows.Visibility.Visible;
                TitleLayoutAdjustmentBorderRight.Visibility = System.Windows.Visibility.Visible;
            }
            else if (Orientation == PageOrientation.LandscapeLeft)
            {
                TitleLayoutAdjustmentBorderLeft.Visibility = System.Windows.Visibility.Collapsed;
                TitleLayoutAdjustmentBorderRight.Visibility = System.Windows.Visibility.Visible;
            }
            else if (Orientation == PageOrientation.LandscapeRight)
            {
                TitleLayoutAdjustmentBorderLeft.Visibility = System.Windows.Visibility.Visible;
                TitleLayoutAdjustmentBorderRight.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                TitleLayoutAdjustmentBorderLeft.Visibility = System.Windows.Visibility.Collapsed;
                TitleLayoutAdjustmentBorderRight.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// When rotation is allowed, the page size changes, so the pages are rebuilt to fit. When
        /// locked, SupportedOrientations pins the page to its current orientation family, so no
        /// rebuild is done.
        /// </summary>
        protected override void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            base.OnOrientationChanged(e);
            if (!SettingHelper.IsReadingOrientationLocked())
            {
                ReadText();
            }
        }

        /// <summary>
        /// A per-book setting wins. DEFAULT, or no BookInfo at all, falls back to the global
        /// setting; OFF gives false, and any other state gives true.
        /// </summary>
        private bool IsAutoFormatOn(BookInfo bookinfo)
        {
            bool result = false;
            if (bookinfo == null || bookinfo.AutoFormat == AutoFormatState.DEFAULT)
            {
                if (SettingHelper.IsAutoFormatOn())
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            else if (bookinfo.AutoFormat == AutoFormatState.OFF)
            {
                result = false;
            }
            else
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Applies every display setting to all three blocks and rebuilds the pages from the
        /// reader's current position. Only the center page is read here. The neighbours are cleared
        /// and are filled again by the center's completion handler once its length is known, so
        /// until then dragging is clamped and GoNext and GoPrevious do nothing.
        /// </summary>
        private void ReadText()
        {
            if (this.reader != null)
            {
                BookInfo bookinfo = this.reader.BookInfo;
                bool autoformat = IsAutoFormatOn(bookinfo);

                // Apply auto-format
                pageBoundedTextBlockLeft.IsAutoFormatOn = autoformat;
                pageBoundedTextBlockCenter.IsAutoFormatOn = autoformat;
                pageBoundedTextBlockRight.IsAutoFormatOn = autoformat;

                // Title layout
                UpdateTitleLayout();

                // Title content
                RefreshTitleBar();

                // Apply font family
                FontFamily fontFamily = new FontFamily(SettingHelper.GetReadingFontFamily());
                pageBoundedTextBlockLeft.FontFamily = fontFamily;
                pageBoundedTextBlockCenter.FontFamily = fontFamily;
                pageBoundedTextBlockRight.FontFamily = fontFamily;
                // Highlight methods also run here so the display panel reflects the stored
                // settings, not just the last button pressed.
                HighlightSelectedFontFamily(fontFamily.ToString());

                // Apply font size
                double fontSize = SettingHelper.GetReadingFontSize();
                pageBoundedTextBlockLeft.FontSize = fontSize;
                pageBoundedTextBlockCenter.FontSize = fontSize;
                pageBoundedTextBlockRight.FontSize = fontSize;
                HighlightSelectedFontSize((int)fontSize);

                // Apply line height
                double lineHeight = SettingHelper.GetReadingLineHeight();
                pageBoundedTextBlockLeft.LineHeight = lineHeight;
                pageBoundedTextBlockCenter.LineHeight = lineHeight;
                pageBoundedTextBlockRight.LineHeight = lineHeight;
                HighlightSelectedLineHeight(lineHeight);

                // Apply color
                ContentPanel.Background = new SolidColorBrush(SettingHelper.GetReadingBackgroundColor());
                SolidColorBrush foreground = new SolidColorBrush(SettingHelper.GetReadingForegroundColor());
                pageBoundedTextBlockLeft.Foreground = foreground;
                pageBoundedTextBlockCenter.Foreground = foreground;
                pageBoundedTextBlockRight.Foreground = foreground;

                // Set width and height
                pageGridLeft.Width = BookCanvas.ActualWidth;
                pageGridLeft.Height = BookCanvas.ActualHeight;
                pageGridCenter.Width = BookCanvas.ActualWidth;
                pageGridCenter.Height = BookCanvas.ActualHeight;
                pageGridRight.Width = BookCanvas.ActualWidth;
                pageGridRight.Height = BookCanvas.ActualHeight;
                
                // Move
                BookGrid.SetValue(Canvas.LeftProperty, -BookCanvas.ActualWidth);

                // Render pages
                pageInfoRight = null;
                pageInfoLeft = null;
                // Neighbours are nulled before the center is read, so no stale page from the
                // previous position can be reached while the center renders.
                pageInfoCenter = this.reader.ReadCurrentPage();
                pageInfoCenter.PageTrimmingSide = TrimmingSideType.BOTTOM;
                pageBoundedTextBlockCenter.TrimmingSide = pageInfoCenter.PageTrimmingSide;
                pageBoundedTextBlockCenter.Text = pageInfoCenter.BlockContent;
                // Forces a new measure of the center block. The render that follows ends in
                // PageBoundedTextBlockCenter_TextRenderingCompleted, which fixes this page's range
                // and loads its neighbours.
                pageBoundedTextBlockCenter.InvalidateMeasure();
            }
        }

        /// <summary>
        /// Saves the current page start before a jump so Back can return to it. pageInfoCenter must
        /// already be set, because its start offset is pushed. Example: two jumps made from a page
        /// starting at byte 1200 push 1200 once.
        /// </summary>
        public void preJump()
        {
            if (jumpHistory == null)
            {
                jumpHistory = new Stack<long>();
            }

            if (jumpHistory.Count < 1 || jumpHistory.Peek() != pageInfoCenter.PageStartIndex)
            {
                jumpHistory.Push(pageInfoCenter.PageStartIndex);
            }

            UpdateBackButton();
        }

        /// <summary>
        /// Once the center has rendered, the byte length that actually fit sets its range. Only
        /// then can the neighbours be read, since both reads take pageInfoCenter. Setting each
        /// neighbour's Text starts its own render, which ends in that block's handler.
        /// </summary>
        private void PageBoundedTextBlockCenter_TextRenderingCompleted(object sender, EventArgs e)
        {
            if (this.reader == null || pageInfoCenter == null) return;

            TxtReader.CalculatePageRange(pageInfoCenter, pageBoundedTextBlockCenter.ActualTextLengthInBytes);

            pageInfoRight = this.reader.ReadNextPage(pageInfoCenter);
            if (pageInfoRight != null)
            {
                // Trimming is set on the PageInfo and copied to the block before Text, so the
                // block lays out the new text with the right side trimmed.
                pageInfoRight.PageTrimmingSide = TrimmingSideType.BOTTOM;
                pageBoundedTextBlockRight.TrimmingSide = pageInfoRight.PageTrimmingSide;
                pageBoundedTextBlockRight.Text = pageInfoRight.BlockContent;
            }
            else
            {
                // At the end of the book the right block is emptied and pageInfoRight stays null,
                // which blocks forward dragging and GoNext.
                pageBoundedTextBlockRight.Text = "";
            }

            pageInfoLeft = this.reader.ReadPreviousPage(pageInfoCenter);
            if (pageInfoLeft != null)
            {
                // The previous page gets TOP trimming, unlike the BOTTOM used for the current and
                // next pages.
                pageInfoLeft.PageTrimmingSide = TrimmingSideType.TOP;
                pageBoundedTextBlockLeft.TrimmingSide = pageInfoLeft.PageTrimmingSide;
                pageBoundedTextBlockLeft.Text = pageInfoLeft.BlockContent;
            }
            else
            {
                pageBoundedTextBlockLeft.Text = "";
            }
        }

        /// <summary>
        /// Fixes the previous page's range once it has rendered. If a turn starts before this runs,
        /// GoPrevious calls CalculatePageRange itself.
        /// </summary>
        private void PageBoundedTextBlockLeft_TextRenderingCompleted(object sender, EventArgs e)
        {
            if (this.reader == null || pageInfoLeft == null) return;

            TxtReader.CalculatePageRange(pageInfoLeft, pageBoundedTextBlockLeft.ActualTextLengthInBytes);
        }

        private void PageBoundedTextBlockRight_TextRenderingCompleted(object sender, EventArgs e)
        {
            if (this.reader == null || pageInfoRight == null) return;

            TxtReader.CalculatePageRange(pageInfoRight, pageBoundedTextBlockRight.ActualTextLengthInBytes);
        }

        private void AutoFormatReminderButton_Click(object sender, RoutedEventArgs e)
        {
            HideAutoFormatReminder();
        }

        /// <summary>
        /// Collapses the reminder only if it is showing and remembers that it was seen, so it is
        /// not shown again.
        /// </summary>
        private void HideAutoFormatReminder()
        {
            if (AutoFormatReminderButton.Visibility == System.Windows.Visibility.Visible)
            {
                AutoFormatReminderButton.Visibility = System.Windows.Visibility.Collapsed;
                SettingHelper.SetHasShownAutoFormatReminder(true);
            }
        }

        /// <summary>
        /// Shows a short message through the FlashMessage storyboard; null or blank messages are
        /// ignored, and others are trimmed.
        /// </summary>
        private void FlashOneMessage(string message)
        {
            if (!String.IsNullOrWhiteSpace(message))
            {
                this.MessageTextBlock.Text = message.Trim();
                FlashMessage.Begin();
            }
        }

        /// <summary>
        /// Live preview while dragging: both labels follow the slider, but the page does not move
        /// until LostMouseCapture.
        /// </summary>
        private void PercentageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            PercentageTextBlock.Text = string.Format("{0:0.##}", e.NewValue) + "%";
            LocationTextBlock.Text = string.Format(AppResources.Reading_Location, reader.GetOffsetByPercentage(e.NewValue));
        }

        /// <summary>
        /// Commits the slider position as a jump: the history push comes first, then the reader's
        /// offset is set from the percentage, the pages are rebuilt and the location label shows
        /// the new offset.
        /// </summary>
        private void PercentageSlider_LostMouseCapture(object sender, MouseEventArgs e)
        {
            preJump();
            reader.SetOffsetByPecentage(PercentageSlider.Value);
            ReadText();
            LocationTextBlock.Text = string.Format(AppResources.Reading_Location, reader.BookInfo.LastReadFileOffset);
        }

        /// <summary>
        /// Adds a bookmark at the current page start, labelled with the page's formatted text after
        /// ReplaceAllSpaceChar. Text over 70 characters is cut to 70 and "..." is added, so 100
        /// characters become 73; empty text gives an empty label. The list is reloaded and its
        /// selection cleared; BookmarkListBox_SelectionChanged ignores index -1, so clearing it
        /// does not trigger a jump.
        /// </summary>
        private void BookmarkMenuItem_Click(object sender, System.EventArgs e)
        {
            FullScreen();
            string text = pageBoundedTextBlockCenter.FormattedText;
            text = TxtReaderUtilities.ReplaceAllSpaceChar(text);
            string subtext;
            if (!String.IsNullOrEmpty(text))
            {
                if (text.Length > 70)
                {
                    subtext = text.Substring(0, 70) + "...";
                }
                else
                {
                    subtext = text;
                }
            }
            else
            {
                subtext = "";
            }
            reader.AddBookmark(subtext, pageInfoCenter.PageStartIndex);
            ReadBookmarks();
            this.BookmarkListBox.SelectedIndex = -1;
            this.BookmarkListBox.SelectedItem = null;
            FlashOneMessage(AppResources.Reading_BookmardAdded);
        }

        /// <summary>
        /// Pops the last saved start, makes it the reading offset and rebuilds. It does not push
        /// the page being left, so repeated presses walk further back, and the button is disabled
        /// once the stack is empty.
        /// </summary>
        private void BackButton_Click(object sender, System.EventArgs e)
        {
            if ((jumpHistory != null) && (jumpHistory.Count > 0))
            {
                // Setting LastReadFileOffset and then calling ReadText is the way most jumps in
                // this page move to a new place.
                reader.BookInfo.LastReadFileOffset = jumpHistory.Pop();
                ReadText();

                if (jumpHistory.Count < 1)
                {
                    BackButton.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Buttons[0] is the Back button, because BuildApplicationBar adds it first.
        /// </summary>
        private void UpdateBackButton()
        {
            if ((jumpHistory == null) || (jumpHistory.Count < 1))
            {
                ((ApplicationBarIconButton)(ApplicationBar.Buttons[0])).IsEnabled = false;
            }
            else
            {
                ((ApplicationBarIconButton)(ApplicationBar.Buttons[0])).IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens the go-to panel. It refreshes the bookmark list, enables the contents button only
        /// when the book has at least one chapter, and hides the bar and title. Page input stays
        /// blocked until a choice is made or FullScreen restores it.
        /// </summary>
        private void GotoButton_Click(object sender, System.EventArgs e)
        {
            ReadBookmarks();
            if ((reader.BookInfo != null) && (reader.BookInfo.Chapters != null) && (reader.BookInfo.Chapters.Count > 0))
            {
                TableOfContentButton.IsEnabled = true;
                TableOfContentButton.Opacity = 1.0;
                TableOfContentListBox.DataContext = reader.BookInfo.Chapters;
            }
            else
            {
                TableOfContentButton.Opacity = 0.5;
                TableOfContentButton.IsEnabled = false;
            }

            ApplicationBar.IsVisible = false;
            TitlePanel.Visibility = System.Windows.Visibility.Collapsed;
            
            // Prevent further user interaction
            BookPanel.IsHitTestVisible = false;

            SlideInGotoPanel.Begin();
        }

        /// <summary>
        /// Opens the display panel the same way; FullScreen or a drag start slides it out again.
        /// </summary>
        private void DisplayButton_Click(object sender, System.EventArgs e)
        {
            ApplicationBar.IsVisible = false;
            TitlePanel.Visibility = Visibility.Collapsed;

            // Prevent further user interaction
            BookPanel.IsHitTestVisible = false;

            SlideInDisplayPanel.Begin();
        }

        /// <summary>
        /// Switches the book to the opposite of its current state and stores ON or OFF explicitly,
        /// so the book no longer follows the global setting. The icon flips to offer the reverse
        /// action, and the pages are rebuilt with the new formatting.
        /// </summary>
        private void AutoFormatButton_Click(object sender, System.EventArgs e)
        {
            HideAutoFormatReminder();
            if (IsAutoFormatOn(reader.BookInfo))
            {
                EnableTurnOnAutoFormat();
                reader.BookInfo.AutoFormat = AutoFormatState.OFF;
                ReadText();
            }
            else
            {
                EnableTurnOffAutoFormat();
                reader.BookInfo.AutoFormat = AutoFormatState.ON;
                ReadText();
            }
        }

        /// <summary>
        /// Both icon methods change Buttons[3] only while the auto-format button is kept. With "af"
        /// the button is removed, the bar then holds three buttons, and hideAutoFormatButton is
        /// also set.
        /// </summary>
        private void EnableTurnOnAutoFormat()
        {
            if (!hideAutoFormatButton && this.ApplicationBar.Buttons.Count > 3)
            {
                ((ApplicationBarIconButton)(ApplicationBar.Buttons[3])).IconUri = new Uri("/Images/appbar.format.rest.png", UriKind.Relative);
                ((ApplicationBarIconButton)(ApplicationBar.Buttons[3])).Text = AppResources.Reading_FormatButton;
            }
        }

        private void EnableTurnOffAutoFormat()
        {
            if (!hideAutoFormatButton && this.ApplicationBar.Buttons.Count > 3)
            {
                ((ApplicationBarIconButton)(ApplicationBar.Buttons[3])).IconUri = new Uri("/Images/appbar.unformat.rest.png", UriKind.Relative);
                ((ApplicationBarIconButton)(ApplicationBar.Buttons[3])).Text = AppResources.Reading_UnformatButton;
            }
        }

        /// <summary>
        /// Pins the page to the family it is shown in now, landscape or portrait, and relabels
        /// MenuItems[1], the lock item, to offer unlocking.
        /// </summary>
        private void LockOrientation()
        {
            ((ApplicationBarMenuItem)(ApplicationBar.MenuItems[1])).Text = AppResources.Reading_UnlockMenu;
            if (this.Orientation == PageOrientation.Landscape || this.Orientation == PageOrientation.LandscapeLeft || this.Orientation == PageOrientation.LandscapeRight)
            {
                this.SupportedOrientations = SupportedPageOrientation.Landscape;
            }
            else
            {
                this.SupportedOrientations = SupportedPageOrientation.Portrait;
            }            
        }

        /// <summary>
        /// Allows both families again and relabels the lock item to offer locking.
        /// </summary>
        private void UnlockOrientation()
        {
            ((ApplicationBarMenuItem)(ApplicationBar.MenuItems[1])).Text = AppResources.Reading_LockMenu;
            this.SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape;
        }

        /// <summary>
        /// Flips the saved lock setting, applies it, and briefly shows which state is now in
        /// effect.
        /// </summary>
        private void LockMenuItem_Click(object sender, System.EventArgs e)
        {
            if (SettingHelper.IsReadingOrientationLocked())
            {
                SettingHelper.SaveSetting(SettingHelper.SETTING_IS_READING_ORIENTATION_LOCKED, false);
                UnlockOrientation();
                FlashOneMessage(AppResources.Reading_RotationUnlocked);
            }
            else
            {
                SettingHelper.SaveSetting(SettingHelper.SETTING_IS_READING_ORIENTATION_LOCKED, true);
                LockOrientation();
                FlashOneMessage(AppResources.Reading_RotationLocked);
            }
        }

        private void BingTranslatorMenuItem_Click(object sender, System.EventArgs e)
        {
            if (!TXTReader.Reader.SettingHelper.DoYouKnowBingTranslator())
            {
                BookPanel.IsHitTestVisible = false;
                NotificationBox.Show(AppResources.Reading_DoYouKnowTitle, AppResources.Reading_DoYouKnowContent, new NotificationBoxCommand(AppResources.Reading_IKnow, () =>
                {
                    Dispatcher.BeginInvoke(() => 
                    {
                        TXTReader.Reader.SettingHelper.SaveSetting(TXTReader.Reader.SettingHelper.SETTING_DO_YOU_KNOW_BING_TRANSLATOR_REMINDER, true);
                        ShowBingTranslator();
                    });
                }), new NotificationBoxCommand(AppResources.Reading_Later, () =>
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        ShowBingTranslator();
                    });
                }));
            }
            else
            {
                ShowBingTranslator();
            }
        }

        private void SleepMenuItem_Click(object sender, System.EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/SleepSettingPage.xaml", UriKind.Relative));
        }

        private void TapZoneItem_Click(object sender, EventArgs e)
        {
            FullScreen();
            ShowTapZone();
        }

        /// <summary>
        /// Binds a copy of the bookmarks sorted by Percentage, lowest first; the book's own list
        /// keeps its stored order.
        /// </summary>
        private void ReadBookmarks()
        {
            if (reader.BookInfo != null && reader.BookInfo.BookMarks != null)
            {
                List<BookMark> bookmarks = new List<BookMark>(reader.BookInfo.BookMarks);
                bookmarks.Sort(delegate(BookMark x, BookMark y)
                {
                    return x.Percentage.CompareTo(y.Percentage);
                });
                this.BookmarkListBox.DataContext = bookmarks;
            }
        }

        /// <summary>
        /// Jumps to offset 0, the start of the file, after saving the current page for Back.
        /// </summary>
        private void BeginningButton_Click(object sender, RoutedEventArgs e)
        {
            preJump();
            reader.BookInfo.LastReadFileOffset = 0;
            this.ReadText();

            // Restore user interaction
            BookPanel.IsHitTestVisible = true;

            SlideOutGotoPanel.Begin();
        }

        /// <summary>
        /// Swaps panels: go-to slides out while contents slides in. Page input stays blocked
        /// because a chapter is still to be chosen.
        /// </summary>
        private void TableOfContentButton_Click(object sender, RoutedEventArgs e)
        {
            this.SlideOutGotoPanel.Begin();
            this.SlideInTableOfContentPanel.Begin();
        }

        /// <summary>
        /// Jumps to the chosen chapter's offset. Clearing SelectedItem fires this handler again
        /// with null, which the check ignores, and lets the same chapter be picked again later.
        /// </summary>
        private void TableOfContentListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TableOfContentListBox.SelectedItem != null)
            {
                BookChapter chapter = TableOfContentListBox.SelectedItem as BookChapter;
                preJump();
                reader.BookInfo.LastReadFileOffset = chapter.FileOffset;
                ReadText();
                TableOfContentListBox.SelectedItem = null;

                // Restore user interaction
                BookPanel.IsHitTestVisible = true;

                SlideOutTableOfContentPanel.Begin();
            }
        }

        /// <summary>
        /// Shows the valid range as 0 to length minus 1 and fills the box with the current offset.
        /// Page input stays blocked from the go-to panel until OK or Cancel.
        /// </summary>
        private void LocationButton_Click(object sender, RoutedEventArgs e)
        {
            GotoLocationTextBlock.Text = string.Format(AppResources.Reading_GotoLocation, reader.GetBookLength() - 1);
            GotoLocationTextBox.Text = reader.BookInfo.LastReadFileOffset.ToString();
            SlideOutGotoPanel.Begin();
            LocationPanel.Visibility = System.Windows.Visibility.Visible;
        }

        private void GotoLocationTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            GotoLocationTextBox.SelectAll();
        }

        /// <summary>
        /// Accepts an offset from 0 to length minus 1; a book of length 5000 allows 0 to 4999. An
        /// offset out of range, or text that is not a number, leaves the panel open and puts focus
        /// back in the box.
        /// </summary>
        private void LocationOKButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                long offset = long.Parse(GotoLocationTextBox.Text.Trim());
                if (offset >= 0 && offset < reader.GetBookLength())
                {
                    preJump();
                    reader.SetOffset(offset);
                    this.ReadText();

                    // Restore user interaction
                    BookPanel.IsHitTestVisible = true;

                    LocationPanel.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    GotoLocationTextBox.Focus();
                }
            }
            catch
            {
                GotoLocationTextBox.Focus();
            }
        }

        private void LocationCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Restore user interaction
            BookPanel.IsHitTestVisible = true;

            LocationPanel.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Same flow as a chapter jump, using the bookmark's offset. Resetting SelectedIndex to -1
        /// fires this handler again, which the check ignores.
        /// </summary>
        private void BookmarkListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.BookmarkListBox.SelectedIndex != -1)
            {
                BookMark bookMark = (BookMark)this.BookmarkListBox.SelectedItem;
                this.preJump();
                reader.BookInfo.LastReadFileOffset = bookMark.FileOffset;
                ReadText();
                this.BookmarkListBox.SelectedIndex = -1;
            
                // Restore user interaction
                BookPanel.IsHitTestVisible = true;

                SlideOutGotoPanel.Begin();
            }
        }

        /// <summary>
        /// Each delete button's Tag carries its bookmark; the list is rebuilt after removal.
        /// </summary>
        private void BookmarkDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            BookMark bookmark = button.Tag as BookMark;
            reader.RemoveBookmark(bookmark);
            ReadBookmarks();
        }

        /// <summary>
        /// Records BookGrid's position at drag start. Any open panel, bar or title is closed at
        /// once so the page is unobstructed during the drag.
        /// </summary>
        private void GestureListener_DragStarted(object sender, DragStartedGestureEventArgs e)
        {
            if (PasscodeControl.Visibility == System.Windows.Visibility.Visible)
            {
                return;
            }
            
            oldBookLeftProperty = (double)BookGrid.GetValue(Canvas.LeftProperty);
            if (DisplayPanel.Visibility == System.Windows.Visibility.Visible || GotoPanel.Visibility == System.Windows.Visibility.Visible || ApplicationBar.IsVisible  || TitlePanel.Visibility == System.Windows.Visibility.Visible)
            {
                FullScreen();
            }
        }

        /// <summary>
        /// Moves the book with the finger. With no previous page, Left cannot go above -width +
        /// 100; with no next page, it cannot go below -width - 100, so an edge page gives at most
        /// 100 pixels. With a width of 480, the limits are -380 and -580.
        /// </summary>
        private void GestureListener_DragDelta(object sender, DragDeltaGestureEventArgs e)
        {
            if (PasscodeControl.Visibility == System.Windows.Visibility.Visible)
            {
                return;
            }

            double oldValue = (double)BookGrid.GetValue(Canvas.LeftProperty);
            double newValue = oldValue + e.HorizontalChange;
            double minValue = 100;
            if (pageInfoLeft == null)
            {
                if (newValue > -BookCanvas.ActualWidth + minValue)
                {
                    newValue = -BookCanvas.ActualWidth + minValue;
                }
            }
            if (pageInfoRight == null)
            {
                if (newValue < -BookCanvas.ActualWidth + -minValue)
                {
                    newValue = -BookCanvas.ActualWidth + -minValue;
                }
            }
            BookGrid.SetValue(Canvas.LeftProperty, newValue);
        }

        /// <summary>
        /// Picks a turn from the finished drag. A rightward drag (positive distance) goes back if a
        /// previous page exists and either the speed exceeds 300 or the distance exceeds a third of
        /// the width (160 for 480). A leftward drag mirrors this with the values negated. No turn
        /// happens while the translator panel is open, and any drag that does not turn slides back
        /// to -width over 0.2 seconds.
        /// </summary>
        private void GestureListener_DragCompleted(object sender, DragCompletedGestureEventArgs e)
        {
            if (PasscodeControl.Visibility == System.Windows.Visibility.Visible)
            {
                return;
            }

            double newBookLeftProperty = (double)BookGrid.GetValue(Canvas.LeftProperty);
            double moveDistance = newBookLeftProperty - oldBookLeftProperty;
            if (moveDistance > 0)
            {
                if (pageInfoLeft != null && ((e.HorizontalVelocity > 300) || moveDistance > BookCanvas.ActualWidth / 3 ))
                {
                    if (DictionaryGrid.Visibility == System.Windows.Visibility.Collapsed)
                    {
                        GoPrevious();
                        return;
                    }
                }
            }
            else
            {
                if (pageInfoRight != null && ((-e.HorizontalVelocity > 300) || -moveDistance > BookCanvas.ActualWidth / 3))
                {
                    if (DictionaryGrid.Visibility == System.Windows.Visibility.Collapsed)
                    {
                        GoNext();
                        return;
                    }
                }
            }
            Move(BookGrid, -BookCanvas.ActualWidth, new Duration(TimeSpan.FromSeconds(0.2)), null);
        }

        /// <summary>
        /// An upward flick (vertical, with negative vertical velocity) opens the translator when
        /// the gesture setting allows it and neither the display nor the go-to panel is open.
        /// </summary>
        private void GestureListener_Flick(object sender, FlickGestureEventArgs e)
        {
            if (PasscodeControl.Visibility == System.Windows.Visibility.Visible)
            {
                return;
            }

            if (DisplayPanel.Visibility == System.Windows.Visibility.Collapsed && GotoPanel.Visibility == System.Windows.Visibility.Collapsed)
            {                
                if (bingGesture == BingTranslatorGestureTypeEnum.swipe_up || bingGesture == BingTranslatorGestureTypeEnum.tap_hold_or_swipe_up)
                {
                    if (e.Direction == System.Windows.Controls.Orientation.Vertical && e.VerticalVelocity < 0)
                    {
                        ShowBingTranslator();
                    }
                }
            }
        }

        /// <summary>
        /// Animates the control's Canvas.Left to x. No From value is set, so the animation starts
        /// from the current position, which lets a half-dragged page finish or snap back smoothly.
        /// The Completed callback is optional and runs when the storyboard ends.
        /// </summary>
        private void Move(FrameworkElement control, double x, Duration duration, EventHandler storyBoardCompleted)
        {
            DoubleAnimation doubleAnimation = new DoubleAnimation();
            doubleAnimation.Duration = duration;

            doubleAnimation.To = x;

            Storyboard storyBoard = new Storyboard();
            storyBoard.Duration = duration;
            storyBoard.Children.Add(doubleAnimation);

            Storyboard.SetTarget(doubleAnimation, control);
            Storyboard.SetTargetProperty(doubleAnimation, new PropertyPath("(Canvas.Left)"));

            if (storyBoardCompleted != null)
            {
                storyBoard.Completed += storyBoardCompleted;
            }

            storyBoard.Begin();
        }

        /// <summary>
        /// Right tap zone. When the bar or title is showing, the first tap only hides them. Nothing
        /// happens while the display or go-to panel is open; otherwise the page turns forward.
        /// </summary>
        private void NextButton_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            if (PasscodeControl.Visibility == System.Windows.Visibility.Visible)
            {
                return;
            }

            if (ApplicationBar.IsVisible || TitlePanel.Visibility == System.Windows.Visibility.Visible)
            {
                FullScreen();
                return;
            }

            if (DisplayPanel.Visibility != System.Windows.Visibility.Visible)
            {
                if (GotoPanel.Visibility == System.Windows.Visibility.Visible)
                {
                    return;
                }

                GoNext();
            }
        }

        /// <summary>
        /// Starts a forward turn only when no turn is running, every page element exists and there
        /// is a next page; at the end of the book pageInfoRight is null, so nothing happens.
        /// pageInfoLeft is cleared because its grid will be reused for the new next page. The next
        /// page's range is fixed now if its render handler has not run, since it is about to become
        /// the current page.
        /// </summary>
        private void GoNext()
        {
            if (!isMoving && BookGrid != null && BookCanvas != null && pageBoundedTextBlockLeft != null && pageBoundedTextBlockCenter != null && pageBoundedTextBlockRight != null && pageGridLeft != null && pageGridCenter != null && pageGridRight != null && pageInfoRight != null && pageInfoCenter != null && reader != null && reader.BookInfo != null)
            {
                isMoving = true;
                pageInfoLeft = null;

                if (!pageInfoRight.IsPageRenderComplete)
                {
                    TxtReader.CalculatePageRange(pageInfoRight, pageBoundedTextBlockRight.ActualTextLengthInBytes);
                }
                
                // A turn within one second of the last forward turn skips the animation and swaps
                // at once, so rapid taps page quickly. Otherwise the book slides to -2 widths,
                // showing the right column, and swaps when the slide ends.
                if (DateTime.Now.Subtract(lastGoNextDateTime) > TimeSpan.FromSeconds(1))
                {
                    Move(BookGrid, -BookCanvas.ActualWidth * 2, new Duration(TimeSpan.FromSeconds(0.4)), delegate(object obj, EventArgs args)
                    {                        
                        PrepareNextPage();                        
                    });
                }
                else
                {
                    PrepareNextPage();
                }
            }
        }

        /// <summary>
        /// Rotates roles after a forward turn. Columns are reassigned (old center to 0, old right
        /// to 1, old left to 2) and Left is reset to -width, which leaves the view unchanged, since
        /// column 1 now holds the page that just slid into view. The fields rotate the same way,
        /// and the old previous page's grid becomes the new next page.
        /// </summary>
        private void PrepareNextPage()
        {
            // Suppress event firing
            pageBoundedTextBlockLeft.TextRenderingCompleted -= PageBoundedTextBlockLeft_TextRenderingCompleted;
            pageBoundedTextBlockCenter.TextRenderingCompleted -= PageBoundedTextBlockCenter_TextRenderingCompleted;
            pageBoundedTextBlockRight.TextRenderingCompleted -= PageBoundedTextBlockRight_TextRenderingCompleted;

            pageGridCenter.SetValue(Grid.ColumnProperty, 0);
            pageGridRight.SetValue(Grid.ColumnProperty, 1);
            pageGridLeft.SetValue(Grid.ColumnProperty, 2);

            BookGrid.SetValue(Canvas.LeftProperty, -BookCanvas.ActualWidth);

            Grid swap_g = pageGridLeft;
            pageGridLeft = pageGridCenter;
            pageGridCenter = pageGridRight;
            pageGridRight = swap_g;
            BoundedTextBlock swap_p = pageBoundedTextBlockLeft;
            pageBoundedTextBlockLeft = pageBoundedTextBlockCenter;
            pageBoundedTextBlockCenter = pageBoundedTextBlockRight;
            pageBoundedTextBlockRight = swap_p;

            pageInfoLeft = pageInfoCenter;
            pageInfoCenter = pageInfoRight;
            pageInfoRight = null;

            // The reading position follows the new current page's start; OnNavigatedFrom saves
            // this value.
            reader.BookInfo.LastReadFileOffset = pageInfoCenter.PageStartIndex;

            // Resume event firing
            pageBoundedTextBlockLeft.TextRenderingCompleted += new BoundedTextBlock.TextRenderingCompletedHandler(PageBoundedTextBlockLeft_TextRenderingCompleted);
            pageBoundedTextBlockCenter.TextRenderingCompleted += new BoundedTextBlock.TextRenderingCompletedHandler(PageBoundedTextBlockCenter_TextRenderingCompleted);
            pageBoundedTextBlockRight.TextRenderingCompleted += new BoundedTextBlock.TextRenderingCompletedHandler(PageBoundedTextBlockRight_TextRenderingCompleted);

            if (reader != null)
            {
                // Reading the next page needs the current page's range, which GoNext fixed before
                // the turn if the render had not done it.
                pageInfoRight = reader.ReadNextPage(pageInfoCenter);
            }

            if (pageInfoRight != null)
            {
                pageInfoRight.PageTrimmingSide = TrimmingSideType.BOTTOM;
                pageBoundedTextBlockRight.TrimmingSide = pageInfoRight.PageTrimmingSide;
                pageBoundedTextBlockRight.Text = pageInfoRight.BlockContent;
            }
            else
            {
                pageBoundedTextBlockRight.Text = "";
            }
            // The timestamp feeds the one-second check in GoNext. isMoving is cleared last, so a
            // new turn cannot start while the roles are half rotated.
            lastGoNextDateTime = DateTime.Now;
            isMoving = false;
        }

        /// <summary>
        /// Left tap zone: same rules as NextButton_Tap, but turning back.
        /// </summary>
        private void PreviousButton_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            if (PasscodeControl.Visibility == System.Windows.Visibility.Visible)
            {
                return;
            }

            if (ApplicationBar.IsVisible || TitlePanel.Visibility == System.Windows.Visibility.Visible)
            {
                FullScreen();
                return;
            }

            if (DisplayPanel.Visibility != System.Windows.Visibility.Visible)
            {
                if (GotoPanel.Visibility == System.Windows.Visibility.Visible)
                {
                    return;
                }

                GoPrevious();
            }
        }

        /// <summary>
        /// Mirror of GoNext for a backward turn. It needs a previous page, clears pageInfoRight,
        /// and fixes the previous page's range if not yet done. It slides BookGrid to 0, showing
        /// the left column, unless the last backward turn was under one second ago.
        /// </summary>
        private void GoPrevious()
        {
            if (!isMoving && BookGrid != null && BookCanvas != null && pageBoundedTextBlockLeft != null && pageBoundedTextBlockCenter != null && pageBoundedTextBlockRight != null && pageGridLeft != null && pageGridCenter != null && pageGridRight != null && pageInfoLeft != null && pageInfoCenter != null && reader != null && reader.BookInfo != null)
            {
                isMoving = true;
                pageInfoRight = null;

                if (!pageInfoLeft.IsPageRenderComplete)
                {
                    TxtReader.CalculatePageRange(pageInfoLeft, pageBoundedTextBlockLeft.ActualTextLengthInBytes);
                }

                if (DateTime.Now.Subtract(lastGoPreviousDateTime) > TimeSpan.FromSeconds(1))
                {
                    Move(BookGrid, 0, new Duration(TimeSpan.FromSeconds(0.4)), delegate(object obj, EventArgs args)
                    {
                        PreparePreviousPage();
                    });
                }
                else
                {
                    PreparePreviousPage();        
                }
            }
        }

        /// <summary>
        /// Mirror of PrepareNextPage: old right goes to column 0, old left to 1 and old center to
        /// 2, and Left is reset to -width. The old next page's grid becomes the new previous page
        /// and is filled from ReadPreviousPage.
        /// </summary>
        private void PreparePreviousPage()
        {
            // Suppress event firing
            pageBoundedTextBlockLeft.TextRenderingCompleted -= PageBoundedTextBlockLeft_TextRenderingCompleted;
            pageBoundedTextBlockCenter.TextRenderingCompleted -= PageBoundedTextBlockCenter_TextRenderingCompleted;
            pageBoundedTextBlockRight.TextRenderingCompleted -= PageBoundedTextBlockRight_TextRenderingCompleted;

            pageGridRight.SetValue(Grid.ColumnProperty, 0);
            pageGridLeft.SetValue(Grid.ColumnProperty, 1);
            pageGridCenter.SetValue(Grid.ColumnProperty, 2);

            BookGrid.SetValue(Canvas.LeftProperty, -BookCanvas.ActualWidth);

            Grid swap_g = pageGridRight;
            pageGridRight = pageGridCenter;
            pageGridCenter = pageGridLeft;
            pageGridLeft = swap_g;
            BoundedTextBlock swap_p = pageBoundedTextBlockRight;
            pageBoundedTextBlockRight = pageBoundedTextBlockCenter;
            pageBoundedTextBlockCenter = pageBoundedTextBlockLeft;
            pageBoundedTextBlockLeft = swap_p;

            pageInfoRight = pageInfoCenter;
            pageInfoCenter = pageInfoLeft;
            pageInfoLeft = null;

            if (reader != null)
            {
                // The reading position follows the new current page's start, as in a forward turn.
                reader.BookInfo.LastReadFileOffset = pageInfoCenter.PageStartIndex;
            }
            
            // Resume event firing
            pageBoundedTextBlockLeft.TextRenderingCompleted += new BoundedTextBlock.TextRenderingCompletedHandler(PageBoundedTextBlockLeft_TextRenderingCompleted);
            pageBoundedTextBlockCenter.TextRenderingCompleted += new BoundedTextBlock.TextRenderingCompletedHandler(PageBoundedTextBlockCenter_TextRenderingCompleted);
            pageBoundedTextBlockRight.TextRenderingCompleted += new BoundedTextBlock.TextRenderingCompletedHandler(PageBoundedTextBlockRight_TextRenderingCompleted);
            
            if (reader != null)
            {
                pageInfoLeft = reader.ReadPreviousPage(pageInfoCenter);
            }

            if (pageInfoLeft != null)
            {
                pageInfoLeft.PageTrimmingSide = TrimmingSideType.TOP;
                pageBoundedTextBlockLeft.TrimmingSide = pageInfoLeft.PageTrimmingSide;
                pageBoundedTextBlockLeft.Text = pageInfoLeft.BlockContent;
            }
            else
            {
                pageBoundedTextBlockLeft.Text = "";
            }

            // Timestamp for the one-second check in GoPrevious; isMoving is cleared only after the
            // rotation is done.
            lastGoPreviousDateTime = DateTime.Now;
            isMoving = false;
        }        

        /// <summary>
        /// Middle tap zone. It hides the bar and title when they show; otherwise, with no panel
        /// open, it brings them back with a refreshed title bar.
        /// </summary>
        private void CenterButton_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            if (PasscodeControl.Visibility == System.Windows.Visibility.Visible)
            {
                return;
            }

            if (ApplicationBar.IsVisible || TitlePanel.Visibility == System.Windows.Visibility.Visible)
            {
                FullScreen();
                return;
            }

            if (DisplayPanel.Visibility != System.Windows.Visibility.Visible)
            {
                if (GotoPanel.Visibility == System.Windows.Visibility.Visible)
                {
                    return;
                }

                ApplicationBar.IsVisible = true;
                RefreshTitleBar();
                TitlePanel.Visibility = System.Windows.Visibility.Visible;                
            }
        }

        /// <summary>
        /// Returns to plain reading: page input is restored, the bar, title and reminder are
        /// hidden, and any open panel slides out or collapses. Gestures, the tap-zone menu item,
        /// bookmarking and the back key all use this to close everything at once.
        /// </summary>
        private void FullScreen()
        {
            BookPanel.IsHitTestVisible = true;

            if (ApplicationBar.IsVisible)
            {
                ApplicationBar.IsVisible = false;
            }

            HideAutoFormatReminder();

            if (TitlePanel.Visibility == System.Windows.Visibility.Visible)
            {
                TitlePanel.Visibility = Visibility.Collapsed;
            }

            if (DisplayPanel.Visibility == System.Windows.Visibility.Visible)
            {
                SlideOutDisplayPanel.Begin();
            }

            if (GotoPanel.Visibility == System.Windows.Visibility.Visible)
            {
                SlideOutGotoPanel.Begin();
            }

            if (LocationPanel.Visibility == System.Windows.Visibility.Visible)
            {
                LocationPanel.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (TableOfContentPanel.Visibility == System.Windows.Visibility.Visible)
            {
                SlideOutTableOfContentPanel.Begin();
            }
        }

        /// <summary>
        /// The back key first closes any open panel, then the translator; each of these cancels the
        /// navigation. Only with nothing open does the page go back, showing a closing message
        /// while the book is saved in OnNavigatedFrom.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            if (DisplayPanel.Visibility == System.Windows.Visibility.Visible || GotoPanel.Visibility == System.Windows.Visibility.Visible || LocationPanel.Visibility == System.Windows.Visibility.Visible || TableOfContentPanel.Visibility == System.Windows.Visibility.Visible)
            {
                FullScreen();
                e.Cancel = true;
            }
            else if (DictionaryGrid.Visibility == System.Windows.Visibility.Visible)
            {
                CloseDictionaryPanel();
                e.Cancel = true;
            }
            else
            {
                MessageTextBlock.Text = AppResources.Reading_ClosingBook;
                MessagePanel.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Dismisses the tap-zone guide and remembers it was shown. If the auto-format reminder has
        /// not been seen and the button is kept, the bar and title are shown together with the
        /// reminder.
        /// </summary>
        private void HideTapZoneImageButton_Click(object sender, RoutedEventArgs e)
        {
            HideTapZone();
            if (!SettingHelper.HasShownTapZone())
            {
                SettingHelper.SetHasShownTapZone(true);
            }
            if (!SettingHelper.HasShownAutoFormatReminder() && !hideAutoFormatButton)
            {
                ApplicationBar.IsVisible = true;
                RefreshTitleBar();
                TitlePanel.Visibility = System.Windows.Visibility.Visible;
                AutoFormatReminderButton.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Colours the three tap zones and shows their labels, the swipe hints and the dismiss
        /// button; HideTapZone reverses each of these.
        /// </summary>
        private void ShowTapZone()
        {
            Color color = TxtReaderUtilities.HexColor("#6680120F");
            PreviousButton.Background = new SolidColorBrush(color);
            PreviousTextBlock.Visibility = System.Windows.Visibility.Visible;
            CenterButton.Background = new SolidColorBrush(color);
            CenterTextBlock.Visibility = System.Windows.Visibility.Visible;
            NextButton.Background = new SolidColorBrush(color);
            NextTextBlock.Visibility = System.Windows.Visibility.Visible;
            SwipeToPreviousGrid.Visibility = System.Windows.Visibility.Visible;
            SwipeToNextGrid.Visibility = System.Windows.Visibility.Visible;
            HideTapZoneImageButton.Visibility = System.Windows.Visibility.Visible;
        }

        private void HideTapZone()
        {
            PreviousButton.Background = new SolidColorBrush(Colors.Transparent);
            PreviousTextBlock.Visibility = System.Windows.Visibility.Collapsed;
            CenterButton.Background = new SolidColorBrush(Colors.Transparent);
            CenterTextBlock.Visibility = System.Windows.Visibility.Collapsed;
            NextButton.Background = new SolidColorBrush(Colors.Transparent);
            NextTextBlock.Visibility = System.Windows.Visibility.Collapsed;
            SwipeToPreviousGrid.Visibility = System.Windows.Visibility.Collapsed;
            SwipeToNextGrid.Visibility = System.Windows.Visibility.Collapsed;
            HideTapZoneImageButton.Visibility = System.Windows.Visibility.Collapsed;
        }
        
        /// <summary>
        /// The chosen size is the font size of the label inside the pressed button. It is stored on
        /// the book and as the global setting, and ReadText re-measures all pages with it.
        /// </summary>
        private void FontButton_Click(object sender, RoutedEventArgs e)
        {
            Button fontButton = (Button)sender;
            TextBlock theTextBlock = (TextBlock)fontButton.Content;
            HighlightSelectedFontSize((int)theTextBlock.FontSize);
            reader.BookInfo.FontSize = theTextBlock.FontSize;
            SettingHelper.SetReadingFontSize(theTextBlock.FontSize);
            ReadText();
        }

        /// <summary>
        /// The button is its own preview: its background becomes the page background and its
        /// label's colour becomes the text colour, each stored on the book and globally.
        /// </summary>
        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            Button colorButton = (Button)sender;
            reader.BookInfo.BackgroundColor = ((SolidColorBrush)colorButton.Background).Color;
            SettingHelper.SetReadingBackgroundColor(((SolidColorBrush)colorButton.Background).Color);
            TextBlock textBlock = (TextBlock)colorButton.Content;
            reader.BookInfo.ForegroundColor = ((SolidColorBrush)textBlock.Foreground).Color;
            SettingHelper.SetReadingForegroundColor(((SolidColorBrush)textBlock.Foreground).Color);
            ReadText();
        }

        /// <summary>
        /// Only the even sizes 22 to 32 have buttons. Any other size, such as 27, leaves every size
        /// label white.
        /// </summary>
        private void HighlightSelectedFontSize(int size)
        {
            SolidColorBrush white = new SolidColorBrush(Colors.White);
            SolidColorBrush highlight = (SolidColorBrush)(Application.Current.Resources["PhoneAccentBrush"]);
            Font22TextBlock.Foreground = white;
            Font24TextBlock.Foreground = white;
            Font26TextBlock.Foreground = white;
            Font28TextBlock.Foreground = white;
            Font30TextBlock.Foreground = white;
            Font32TextBlock.Foreground = white;
            switch (size)
            {
                case 22:
                    Font22TextBlock.Foreground = highlight;
                    break;
                case 24:
                    Font24TextBlock.Foreground = highlight;
                    break;
                case 26:
                    Font26TextBlock.Foreground = highlight;
                    break;
                case 28:
                    Font28TextBlock.Foreground = highlight;
                    break;
                case 30:
                    Font30TextBlock.Foreground = highlight;
                    break;
                case 32:
                    Font32TextBlock.Foreground = highlight;
                    break;
            }
        }

        /// <summary>
        /// The label's own font family is the choice; HighlightSelectedFontFamily later matches it
        /// by its string form.
        /// </summary>
        private void FontFamilyButton_Click(object sender, RoutedEventArgs e)
        {
            Button fontFamilyButton = (Button)sender;
            TextBlock theTextBlock = (TextBlock)fontFamilyButton.Content;
            HighlightSelectedFontFamily(theTextBlock.FontFamily.ToString());
            reader.BookInfo.FontFamily = theTextBlock.FontFamily.ToString();
            SettingHelper.SetReadingFontFamily(theTextBlock.FontFamily.ToString());
            ReadText();
        }

        /// <summary>
        /// Sets every label white, then highlights the first label whose family string equals the
        /// given one. An empty or unmatched name leaves all labels white.
        /// </summary>
        private void HighlightSelectedFontFamily(string fontFamily)
        {
            SolidColorBrush white = new SolidColorBrush(Colors.White);
            SolidColorBrush highlight = (SolidColorBrush)(Application.Current.Resources["PhoneAccentBrush"]);
            FontArialTextBlock.Foreground = white;
            FontArialBlackTextBlock.Foreground = white;
            FontCalibriTextBlock.Foreground = white;
            FontComicSansTextBlock.Foreground = white;
            FontDengXianTextBlock.Foreground = white;
            FontGeorgiaTextBlock.Foreground = white;
            FontLucidaSansTextBlock.Foreground = white;
            FontMHeiTextBlock.Foreground = white;
            FontNeoGothicTextBlock.Foreground = white;
            FontSegoeTextBlock.Foreground = white;
            FontSegoeSemiboldTextBlock.Foreground = white;
            FontSegoeBlackTextBlock.Foreground = white;
            FontTahomaTextBlock.Foreground = white;
            FontTimesNewRomanTextBlock.Foreground = white;
            FontTrebuchetTextBlock.Foreground = white;
            FontVerdanaTextBlock.Foreground = white;
            FontYuGothicTextBlock.Foreground = white;
            if (!string.IsNullOrEmpty(fontFamily))
            {
                if (FontArialTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontArialTextBlock.Foreground = highlight;
                }
                else if (FontArialBlackTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontArialBlackTextBlock.Foreground = highlight;
                }
                else if (FontCalibriTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontCalibriTextBlock.Foreground = highlight;
                }
                else if (FontComicSansTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontComicSansTextBlock.Foreground = highlight;
                }
                else if (FontDengXianTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontDengXianTextBlock.Foreground = highlight;
                }
                else if (FontGeorgiaTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontGeorgiaTextBlock.Foreground = highlight;
                }
                else if (FontLucidaSansTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontLucidaSansTextBlock.Foreground = highlight;
                }
                else if (FontMHeiTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontMHeiTextBlock.Foreground = highlight;
                }
                else if (FontNeoGothicTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontNeoGothicTextBlock.Foreground = highlight;
                }
                else if (FontSegoeTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontSegoeTextBlock.Foreground = highlight;
                }
                else if (FontSegoeSemiboldTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontSegoeSemiboldTextBlock.Foreground = highlight;
                }
                else if (FontSegoeBlackTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontSegoeBlackTextBlock.Foreground = highlight;
                }
                else if (FontTahomaTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontTahomaTextBlock.Foreground = highlight;
                }
                else if (FontTimesNewRomanTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontTimesNewRomanTextBlock.Foreground = highlight;
                }
                else if (FontTrebuchetTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontTrebuchetTextBlock.Foreground = highlight;
                }
                else if (FontVerdanaTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontVerdanaTextBlock.Foreground = highlight;
                }
                else if (FontYuGothicTextBlock.FontFamily.ToString().Equals(fontFamily))
                {
                    FontYuGothicTextBlock.Foreground = highlight;
                }
            }
        }

        /// <summary>
        /// Maps the pressed label to one of the five line-height values. A label that matches none
        /// leaves the value at 0, which is stored and applied as given.
        /// </summary>
        private void LineHeightButton_Click(object sender, RoutedEventArgs e)
        {
            Button lineHeightButton = (Button)sender;
            TextBlock theTextBlock = (TextBlock)lineHeightButton.Content;
            double lineHeight = 0;
            if (theTextBlock == LineHeight0TextBlock)
            {
                lineHeight = ExtraSmallLineHeight;
            }
            else if (theTextBlock == LineHeight1TextBlock)
            {
                lineHeight = SmallLineHeight;
            }
            else if (theTextBlock == LineHeight2TextBlock)
            {
                lineHeight = MediumLineHeight;
            }
            else if (theTextBlock == LineHeight3TextBlock)
            {
                lineHeight = LargeLineHeight;
            }
            else if (theTextBlock == LineHeight4TextBlock)
            {
                lineHeight = ExtraLargeLineHeight;
            }
            HighlightSelectedLineHeight(lineHeight);
            reader.BookInfo.LineHeight = lineHeight;
            SettingHelper.SetReadingLineHeight(lineHeight);
            ReadText();
        }

        /// <summary>
        /// Exact comparison against the five values; any other line height leaves all five labels
        /// white.
        /// </summary>
        private void HighlightSelectedLineHeight(double _lineHeight)
        {
            SolidColorBrush white = new SolidColorBrush(Colors.White);
            SolidColorBrush highlight = (SolidColorBrush)(Application.Current.Resources["PhoneAccentBrush"]);
            LineHeight0TextBlock.Foreground = white;
            LineHeight1TextBlock.Foreground = white;
            LineHeight2TextBlock.Foreground = white;
            LineHeight3TextBlock.Foreground = white;
            LineHeight4TextBlock.Foreground = white;
            if (_lineHeight == ExtraSmallLineHeight)
            {
                LineHeight0TextBlock.Foreground = highlight;
            }
            else if (_lineHeight == SmallLineHeight)
            {
                LineHeight1TextBlock.Foreground = highlight;
            }
            else if (_lineHeight == MediumLineHeight)
            {
                LineHeight2TextBlock.Foreground = highlight;
            }
            else if (_lineHeight == LargeLineHeight)
            {
                LineHeight3TextBlock.Foreground = highlight;
            }
            else if (_lineHeight == ExtraLargeLineHeight)
            {
                LineHeight4TextBlock.Foreground = highlight;
            }
        }

        /// <summary>
        /// Takes brightness from 0 to 1. The dimming overlay's opacity is 0.8 × (1 - brightness): 1
        /// gives 0 (no dimming), 0.5 gives 0.4 and 0 gives 0.8. The slider uses a 0 to 100 scale,
        /// hence the × 100. The value is also saved.
        /// </summary>
        private void UpdateBrightness(double brightness)
        {
            GrayCoverPanel.Opacity = 0.8 * (1 - brightness);
            BrightnessSlider.Value = brightness * 100;
            SettingHelper.SetReadingLightness(brightness);
        }

        /// <summary>
        /// Live preview on the slider's 0 to 100 scale; 50 gives opacity 0.4. The value is saved
        /// only when the finger is lifted.
        /// </summary>
        private void BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            GrayCoverPanel.Opacity = 0.8 * (1 - e.NewValue / 100);
        }

        /// <summary>
        /// Saves the brightness once the finger is lifted, converted back to the 0 to 1 scale that
        /// UpdateBrightness takes.
        /// </summary>
        private void BrightnessSlider_LostMouseCapture(object sender, MouseEventArgs e)
        {
            
            SettingHelper.SetReadingLightness(BrightnessSlider.Value / 100);
        }

        /// <summary>
        /// A hold opens the translator when the gesture setting includes hold.
        /// </summary>
        private void GestureListener_Hold(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            if (PasscodeControl.Visibility == System.Windows.Visibility.Visible)
            {
                return;
            }

            if (bingGesture == BingTranslatorGestureTypeEnum.tap_hold || bingGesture == BingTranslatorGestureTypeEnum.tap_hold_or_swipe_up)
            {
                ShowBingTranslator();                
            }
        }

        /// <summary>
        /// Opens the translator over a snapshot of the current page. Two text boxes get the page's
        /// formatted text, font family, size and weight so a selection lines up with the reading
        /// view. Background and dimming are copied so the snapshot looks like the page. Page input
        /// stays blocked until CloseDictionaryPanel, and clearing the previous selection makes the
        /// first selection always translate.
        /// </summary>
        private void ShowBingTranslator()
        {
            FullScreen();

            BookPanel.IsHitTestVisible = false;
            previousSelectedTranslationText = null;
            DictionaryGrid.Background = ContentPanel.Background;
            SnapPageGrid.Background = ContentPanel.Background;
            SnapPageTextBoxBack.Foreground = pageBoundedTextBlockCenter.Foreground;
            SnapPageTextBoxBack.FontFamily = pageBoundedTextBlockCenter.FontFamily;
            SnapPageTextBoxBack.FontSize = pageBoundedTextBlockCenter.FontSize;
            SnapPageTextBoxBack.FontWeight = pageBoundedTextBlockCenter.FontWeight;
            SnapPageTextBoxBack.Text = pageBoundedTextBlockCenter.FormattedText;
            SnapPageTextBox.FontFamily = pageBoundedTextBlockCenter.FontFamily;
            SnapPageTextBox.FontSize = pageBoundedTextBlockCenter.FontSize;
            SnapPageTextBox.FontWeight = pageBoundedTextBlockCenter.FontWeight;
            SnapPageTextBox.Text = pageBoundedTextBlockCenter.FormattedText;
            SnapPageGrayCoverPanel1.Opacity = GrayCoverPanel.Opacity;
            SnapPageGrayCoverPanel2.Opacity = GrayCoverPanel.Opacity;
            DictionaryGrid.Visibility = System.Windows.Visibility.Visible;
            SnapPageTextBox.Focus();
        }

        /// <summary>
        /// Cleans the selection and shows it as source text. Carriage returns, line feeds, tabs and
        /// form feeds become spaces, runs of spaces collapse to one, and the ideographic space
        /// U+3000 is removed; "good\r\n  morning" becomes "good morning". Any audio for the old
        /// selection is disposed.
        /// </summary>
        private void SnapPageTextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            string selectText = SnapPageTextBox.SelectedText;

            if (!string.IsNullOrWhiteSpace(selectText))
            {
                selectText = selectText.Trim();

                // Clean white space
                selectText = System.Text.RegularExpressions.Regex.Replace(selectText, @"\r|\n|\t|\u000C", " ");
                selectText = System.Text.RegularExpressions.Regex.Replace(selectText, @"( )+", " ");
                selectText = System.Text.RegularExpressions.Regex.Replace(selectText, @"\u3000", "");

                SourceTextBox.Text = selectText;
                TargetTextBlock.Text = "";
                if (speakingAudio != null)
                {
                    speakingAudio.Dispose();
                }
                speakingAudio = null;

                // Only translate when the current selection changes significantly
                if (string.IsNullOrWhiteSpace(previousSelectedTranslationText) || !selectText.Contains(previousSelectedTranslationText))
                {
                    Translate();
                }
                previousSelectedTranslationText = selectText;
            }
            else
            {
                previousSelectedTranslationText = null;
            }
        }

        /// <summary>
        /// Forces a translation of the current source text, including selections the change check
        /// skipped.
        /// </summary>
        private void SearchImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Translate();
        }

        /// <summary>
        /// Sends the trimmed source text with the saved target language code. The result arrives in
        /// a callback and is put on the UI thread through Dispatcher.BeginInvoke; a null result or
        /// a non-success status shows the failure text. Empty source text sends nothing.
        /// </summary>
        private void Translate()
        {
            string sourceText = SourceTextBox.Text.Trim();
            if (sourceText.Length > 0)
            {
                string targetLanguageCode = SettingHelper.GetTransTargetLanguageCode();
                BingTranslator.Translate(sourceText, targetLanguageCode, (BingTranslateResult bingTranslateResult) =>
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (bingTranslateResult != null && bingTranslateResult.Status == WebExceptionStatus.Success)
                        {
                            TargetTextBlock.Text = bingTranslateResult.Translation;
                        }
                        else
                        {
                            TargetTextBlock.Text = AppResources.Reading_TranslationFailure;
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Saves the new target language and clears the output, since it was in the old language;
        /// the next translation uses the new code.
        /// </summary>
        private void TargetLanguageListPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.TargetLanguageListPicker.SelectedItem != null)
            {
                TranslationLanguage language = this.TargetLanguageListPicker.SelectedItem as TranslationLanguage;
                SettingHelper.SetTransTargetLanguageCode(language.Code);
                TargetTextBlock.Text = "";
            }
        }

        private void CloseImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CloseDictionaryPanel();
        }

        /// <summary>
        /// Hides the translator, clears source and output, and moves the caret to the end of the
        /// snapshot text, then gives input back to the page.
        /// </summary>
        private void CloseDictionaryPanel()
        {
            DictionaryGrid.Visibility = System.Windows.Visibility.Collapsed;
            SourceTextBox.Text = "";
            TargetTextBlock.Text = "";
            SnapPageTextBox.SelectionStart = SnapPageTextBox.Text.Length;

            BookPanel.IsHitTestVisible = true;
        }

        /// <summary>
        /// With audio already loaded, the button toggles it: playing pauses, paused resumes,
        /// stopped plays again. Otherwise it runs a chain: detect the source text's language, check
        /// that speech is supported for it, then fetch and play the speech. A failure at any step
        /// writes a message into the output through the Dispatcher. The audio is kept, so later
        /// presses toggle it until the selection changes.
        /// </summary>
        private void PlayImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (speakingAudio != null)
            {
                if (speakingAudio.State == Microsoft.Xna.Framework.Audio.SoundState.Playing)
                {
                    speakingAudio.Pause();
                }
                else if (speakingAudio.State == Microsoft.Xna.Framework.Audio.SoundState.Stopped)
                {
                    speakingAudio.Play();
                }
                else if (speakingAudio.State == Microsoft.Xna.Framework.Audio.SoundState.Paused)
                {
                    speakingAudio.Resume();
                }
            }
            else
            {
                string sourceText = SourceTextBox.Text.Trim();
                if (sourceText.Length > 0)
                {
                    BingTranslator.Detect(sourceText, (BingDetectResult bingDetectResult) =>
                    {
                        if (bingDetectResult != null && bingDetectResult.Status == WebExceptionStatus.Success)
                        {
                            string languageCode = bingDetectResult.Code;
                            if (BingTranslator.IsSupportedSpeakingLanguage(languageCode))
                            {
                                BingTranslator.Speak(sourceText, languageCode, (BingSpeakResult bingSpeakResult) =>
                                {
                                    if (bingSpeakResult != null && bingSpeakResult.Status == WebExceptionStatus.Success)
                                    {
                                        // Kept in speakingAudio so the next press toggles this
                                        // clip instead of fetching it again.
                                        speakingAudio = bingSpeakResult.SpeakingAudio;
                                        speakingAudio.Play();
                                    }
                                    else
                                    {
                                        Dispatcher.BeginInvoke(() =>
                                        {
                                            TargetTextBlock.Text = AppResources.Reading_TranslationFailure;
                                        });
                                    }
                                });
                            }
                            else
                            {
                                Dispatcher.BeginInvoke(() =>
                                {
                                    TargetTextBlock.Text = AppResources.Reading_SpeakingLanguageNotSupported;
                                });
                            }
                        }
                        else
                        {
                            Dispatcher.BeginInvoke(() =>
                            {
                                TargetTextBlock.Text = AppResources.Reading_TranslationFailure;
                            });
                        }
                    });
                }
            }
        }
    }
}
