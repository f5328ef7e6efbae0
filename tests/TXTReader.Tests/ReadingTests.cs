/*
 * Reads the installed sample book through the phone UI and checks what the app saves. Screen text
 * is parsed with regular expressions: an element prints as "Name: text", and each wrapped line
 * follows as its own line indented by four spaces. Book decodes the stored file from a byte offset
 * so page text can be matched against locations. Saved quits the phone, then reads its settings
 * in-process by pointing the isolated store at the phone's storage. The tests cover paging, go-to
 * and history, bookmarks, display settings, the translator and the banner rotation.
 */
using System.IO.IsolatedStorage;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;
using TXTReader.Model;
using TXTReader.Reader;
using Xunit;

namespace TXTReader.Tests
{
    public class ReadingTests : DownloadSession
    {
        /// <summary>
        /// This is the settings key and store path of the sample book created at first launch.
        /// </summary>
        private const string Sample = "ROOT\\Pride and Prejudice.txt";

        /// <summary>A newly installed app reading the sample book, past the tap-zone help and the format reminder.</summary>
        private string OpenSample()
        {
            Phone.Launch();
            Assert.Contains("HideTapZoneImageButton: got it", Do("back", "tap Recent1Button"));
            Assert.Contains("AutoFormatReminderButton:", Do("tap HideTapZoneImageButton"));
            return Do("tap NextButton");
        }

        /// <summary>What an element shows, its lines joined by single spaces.</summary>
        private static string Shown(string screen, string name)
        {
            // The match takes the "name: " line plus its four-space continuation lines, and Words
            // joins them. For example, "Page1: It is\n    a truth" becomes "It is a truth".
            return Words(Regex.Match(screen, "^" + name + ": (.*(\n    .*)*)", RegexOptions.Multiline).Groups[1].Value);
        }

        private static string Page(string screen)
        {
            // The digit matches whichever numbered text block is showing the page.
            return Shown(screen, @"PageBoundedTextBlock\d");
        }

        private static int Lines(string screen)
        {
            // This counts the element line plus its continuation lines. For example, a block that
            // wraps onto two more lines gives 3.
            return Regex.Match(screen, @"^PageBoundedTextBlock\d: .*(\n    .*)*", RegexOptions.Multiline).Value.Split('\n').Length;
        }

        private static string Words(string text)
        {
            return Regex.Replace(text, @"\s+", " ").Trim();
        }

        private string Book(long from = 0)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(Storage, "ROOT", "Pride and Prejudice.txt"));
            // Offsets are UTF-8 byte positions, matching the locations the app shows. Book(5000)
            // decodes from byte 5000 to the end.
            return Words(Encoding.UTF8.GetString(bytes, (int)from, bytes.Length - (int)from));
        }

        /// <summary>Reads what the app saved: the phone is closed first.</summary>
        private T Saved<T>(Func<T> read)
        {
            // The phone is quit first so that its settings are written before they are read.
            Phone.Quit();
            IsolatedStorageFile.RootPath = Storage;
            // Reset drops any settings already loaded, so the next read comes from the phone's
            // store. The finally block resets again so nothing read here stays loaded. RootPath is
            // left pointing at the phone's storage.
            IsolatedStorageSettings.Reset();
            try
            {
                return read();
            }
            finally
            {
                IsolatedStorageSettings.Reset();
            }
        }

        [Fact]
        public void PagesThroughTheWholeBookBothWaysAndKeepsThePlace()
        {
            List<string> pages = new List<string> { Page(OpenSample()) };
            // Next does not move past the last page, so the loop stops when a page repeats the
            // previous one.
            for (string page = Page(Do("tap NextButton")); page != pages[pages.Count - 1]; page = Page(Do("tap NextButton")))
            {
                pages.Add(page);
            }
            Assert.True(pages.Count > 4);
            // The joined pages must equal the whole book, which shows that no text is lost or
            // repeated at page breaks.
            Assert.Equal(Book(), Words(string.Join(" ", pages)));
            List<string> back = new List<string> { pages[pages.Count - 1] };
            // Paging backward the same way must stop at the first page and rebuild the same text.
            for (string page = Page(Do("swipe right BookPanel")); page != back[0]; page = Page(Do("swipe right BookPanel")))
            {
                back.Insert(0, page);
            }
            Assert.Equal(Book(), Words(string.Join(" ", back)));

            // From the first page, two swipes left move forward two pages, and the centre tap
            // shows location and percentage.
            string screen = Do("swipe left BookPanel", "swipe left BookPanel", "tap CenterButton");
            string place = Page(screen);
            long offset = long.Parse(Shown(screen, "LocationTextBlock").Substring("location ".Length));
            // The displayed location is the byte offset where the shown page starts in the file.
            Assert.StartsWith(place, Book(offset));
            string percentage = Shown(screen, "PercentageTextBlock");
            screen = Do("back");
            Assert.Contains("Recent1Title: Pride and Prejudice", screen);
            Assert.StartsWith(Shown(screen, "Recent1Content").Substring(0, 40), place);
            BookInfo saved = Saved(() => (BookInfo)SettingHelper.GetSetting(Sample));
            Assert.Equal(offset, saved.LastReadFileOffset);
            // The saved percentage, formatted with up to two decimals, must match the shown text.
            // For example, 33.333 becomes "33.33%".
            Assert.Equal(percentage, string.Format("{0:0.##}%", saved.LastReadPercentage));
            Assert.InRange(DateTime.Now - saved.LastReadDateTime, TimeSpan.Zero, TimeSpan.FromMinutes(5));

            // Reopening through the recent list, through an automatic launch and through a pinned
            // tile must all land on the same page.
            screen = Do("launch", "tap Recent1Button");
            Assert.Equal(place, Page(screen));
            Assert.Contains("PercentageTextBlock: " + percentage, screen);
            Assert.Equal(place, Page(Do("launch")));
            Do("back", "swipe left Panorama", "menu FileListBox[0] pin to start");
            Assert.Equal(place, Page(Do("launch 1")));
        }

        [Fact]
        public void ReadsADownloadedEpubByItsChapters()
        {
            OpenDownloads();
            Load("[1] Fiction", "tap FeedbooksImage");
            Load("[0] Dracula", "tap SearchImage", "type SearchTextBox dracula", "key SearchTextBox Enter");
            Load("[0] Dracula", "tap EntryListBox[0].DownloadImage", "back", "swipe right Panorama");
            // The downloaded EPUB is entry 0 in the library, and its text starts at the book's
            // first chapter.
            Assert.StartsWith("Jonathan Harker's Journal 3 May.", Page(Do("tap FileListBox[0]")));

            string screen = Do("tap HideTapZoneImageButton", "appbar go to", "tap TableOfContentButton");
            Assert.Contains("[1] Chapter II", screen);
            // Entry 1 in the table of contents jumps to the start of Chapter II.
            Assert.StartsWith("Chapter II 5 May.", Page(Do("tap TableOfContentListBox[1]")));
        }

        [Fact]
        public void GoesToTheBeginningALocationAndAPercentageThenBackAgain()
        {
            string first = Page(OpenSample());
            Assert.Equal(first, Page(Do("tap CenterButton", "appbar go to", "tap beginning")));
            string second = Page(Do("tap NextButton"));
            Assert.NotEqual(first, second);

            string screen = Do("tap CenterButton", "appbar go to", "tap location");
            // The range runs from 0 to the last byte offset, here 5902.
            Assert.Contains("GotoLocationTextBlock: Go to location (0 - 5902):", screen);
            foreach (string wrong in new[] { "abc", "5903", "-1" })
            {
                // Each rejected input (not a number, one past the maximum, negative) leaves the
                // box open with the text still in it.
                Assert.Contains("GotoLocationTextBox: [" + wrong + "]", Do("type GotoLocationTextBox " + wrong, "tap ok"));
            }
            screen = Do("type GotoLocationTextBox 5000", "tap ok");
            Assert.DoesNotContain("GotoLocationTextBox", screen);
            Assert.StartsWith(Page(screen), Book(5000));

            screen = Do("tap CenterButton", "slide PercentageSlider 50");
            // Half of the slider gives location 2952 rather than exactly half of 5902, which would
            // be 2951.
            Assert.Contains("LocationTextBlock: location 2952", screen);
            Assert.StartsWith(Page(screen), Book(2952));
            // Back steps through the jump history in reverse: 5000, the second page, then the
            // first, after which back is disabled.
            Assert.StartsWith(Page(Do("appbar back")), Book(5000));
            Assert.Equal(second, Page(Do("appbar back")));
            screen = Do("appbar back");
            Assert.Equal(first, Page(screen));
            Assert.Contains("[back (disabled)]", screen);
        }

        [Fact]
        public void BookmarksAreListedByPlaceAndJumpedToAndDeleted()
        {
            OpenSample();
            string third = Page(Do("tap NextButton", "tap NextButton"));
            Assert.Contains("MessageTextBlock: Bookmark added", Do("tap CenterButton", "appbar add bookmark"));
            string second = Page(Do("tap PreviousButton"));
            Do("tap CenterButton", "appbar add bookmark");

            string screen = Do("tap CenterButton", "appbar go to");
            // Each bookmark line reads "percentage% | snippet". It is taken from the indented
            // "[n]" lines.
            string[] marks = Regex.Matches(screen, @"^  \[\d\] (.*)", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(2, marks.Length);
            // Bookmarks are listed by position, so the second page comes first even though it was
            // marked last.
            Assert.True(double.Parse(marks[0].Split('%')[0]) < double.Parse(marks[1].Split('%')[0]));
            Assert.StartsWith(Words(marks[0].Split('|')[1]), second);
            Assert.Equal(third, Page(Do("tap BookmarkListBox[1]")));

            screen = Do("tap CenterButton", "appbar go to", "tap BookmarkListBox[0].delete");
            Assert.Contains("BookmarkListBox: 1 items", screen);
            // Deleting a bookmark is saved, and the remaining one is still listed after a
            // relaunch.
            Assert.Contains("BookmarkListBox: 1 items", Do("launch", "appbar go to"));
        }

        [Fact]
        public void DisplaySettingsApplyAndLast()
        {
            string screen = OpenSample();
            // The default layout shows 17 lines. Font size 32 brings it to 16 and line height 4
            // brings it to 11.
            Assert.Equal(17, Lines(screen));
            Assert.Equal(16, Lines(Do("tap CenterButton", "appbar display", "tap Font32TextBlock")));
            Assert.Equal(11, Lines(Do("tap LineHeight4TextBlock")));
            Do("tap FontGeorgiaTextBlock", "tap sepia", "slide BrightnessSlider 40", "back");

            screen = Do("launch");
            // The layout survives a relaunch, and the tap-zone help and the format reminder are
            // not shown again.
            Assert.Equal(11, Lines(screen));
            Assert.DoesNotContain("HideTapZoneImageButton", screen);
            Assert.DoesNotContain("AutoFormatReminderButton", screen);
            Assert.Contains("BrightnessSlider: slider 40", Do("appbar display"));
            // A formatted page has no blank continuation lines, while unformat brings the blank
            // lines back.
            Assert.DoesNotContain("\n    \n", Do("back", "tap CenterButton"));
            Assert.Contains("\n    \n", Do("appbar unformat"));

            Assert.Contains("MessageTextBlock: Rotation locked", Do("appbar lock rotation"));
            // With rotation locked, turning the phone keeps portrait. Unlocking applies landscape,
            // where only 4 to 6 lines fit.
            Assert.Contains("(portrait)", Do("rotate"));
            screen = Do("appbar unlock rotation");
            Assert.Contains("(landscape)", screen);
            Assert.InRange(Lines(screen), 4, 6);

            Assert.Contains("[format]", Do("launch"));
            Assert.Equal("Georgia", Saved(() => SettingHelper.GetReadingFontFamily()));
            // Sepia is saved as these two opaque ARGB colours.
            Assert.Equal(Color.FromArgb(255, 0xF4, 0xEC, 0xD8), Saved(() => SettingHelper.GetReadingBackgroundColor()));
            Assert.Equal(Color.FromArgb(255, 0x5B, 0x46, 0x36), Saved(() => SettingHelper.GetReadingForegroundColor()));
        }

        [Fact]
        public void TranslatesTheSelectedTextAndSpeaksIt()
        {
            OpenSample();
            // Holding the page opens the translator with the page text in a selectable box.
            Assert.Contains("SnapPageTextBox: [PRIDE AND PREJUDICE", Do("hold BookPanel"));
            // Selecting from 0 with length 5 picks "PRIDE", which is shown under the default
            // target first.
            Do("select SnapPageTextBox 0 5");
            WaitFor("TargetTextBlock: [en] PRIDE");
            // Entry 11 of the language list is French.
            Assert.Contains("translate into: French", Do("pick TargetLanguageListPicker 11", "tap SearchImage"));
            WaitFor("TargetTextBlock: [fr] PRIDE");
            string screen = Do("tap PlayImage");
            // The sound may already be playing on this screen. Otherwise the test waits for it.
            Assert.Contains("sound: play", screen.Contains("sound:") ? screen : WaitFor("sound:"));

            // Selecting from 6 with length 3 picks "AND".
            Do("select SnapPageTextBox 6 3");
            WaitFor("TargetTextBlock: [fr] AND");
            Do("type SourceTextBox \u03b1\u03b2\u03b3", "tap PlayImage");
            WaitFor("TargetTextBlock: Speech is not available for this language.");
            // Once the server is stopped, a new translation must fail with a message rather than
            // an error.
            Sites.Dispose();
            Do("tap SearchImage");
            WaitFor("TargetTextBlock: Translation failed.");
            Assert.Contains("PageBoundedTextBlock", Do("tap CloseImage"));
        }

        [Fact]
        public void TranslatorOpensOnlyByTheChosenGesture()
        {
            OpenSample();
            // By default, swiping up opens the translator. After choosing gesture 1, only holding
            // opens it.
            Assert.Contains("DictionaryGrid", Do("swipe up BookPanel"));
            Do("tap CloseImage", "back", "swipe right Panorama", "tap settings", "swipe left Panorama", "pick TranslatorGestureListPicker 1");
            Assert.DoesNotContain("DictionaryGrid", Do("back", "swipe left Panorama", "tap Recent1Button", "swipe up BookPanel"));
            Assert.Contains("DictionaryGrid", Do("hold BookPanel"));
        }

        [Fact]
        public void KeepsTheAppConfigurationAndRotatesItsBanners()
        {
            Phone.Launch();
            Do("back");
            // the configuration comes over the network while the phone runs
            Thread.Sleep(1000);
            object downloaded = Saved(() => SettingHelper.GetSetting(SettingHelper.SETTING_LAST_APP_CONFIG_DOWNLOAD_DATETIME));
            Assert.NotNull(downloaded);

            Do("launch", "tap Recent1Button", "tap HideTapZoneImageButton", "tap NextButton");
            // Banners alternate between two ad ids every 30 seconds while the reading page is
            // shown.
            Assert.Contains("ad 10001", Do("wait 30"));
            Assert.Contains("ad 10002", Do("wait 30"));
            Assert.Contains("ad 10001", Do("wait 30"));
            // no banner changes while the page is left
            Do("tap CenterButton", "appbar read to sleep", "wait 30");
            // The reading page showed 10001 before the sleep page was opened. Getting 10002 after
            // returning means rotation paused while it was away.
            Assert.Contains("ad 10002", Do("back", "wait 30"));
            // The timestamp did not change, so the relaunches did not download the configuration
            // again.
            Assert.Equal(downloaded, Saved(() => SettingHelper.GetSetting(SettingHelper.SETTING_LAST_APP_CONFIG_DOWNLOAD_DATETIME)));
        }
    }
}
