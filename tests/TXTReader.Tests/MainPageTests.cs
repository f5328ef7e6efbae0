/*
 * Tests the main page as a user sees it through the phone's screen text. Start launches once so
 * the first-launch work is done. It then drops book files straight into the ROOT storage folder
 * and launches again, so the library shows them. The tests cover the first-launch help and tip,
 * the library listing and sorting, the book menu, the recent list, the menu pages and tasks, and
 * the exit prompt.
 */
using Xunit;

namespace TXTReader.Tests
{
    public class MainPageTests : PhoneSession
    {
        /// <summary>Past the first launch, with these books put in the library, started again.</summary>
        private string Start(params string[] books)
        {
            Phone.Launch();
            // Each book file holds "<name> text.", which later assertions look for on the reading
            // page.
            foreach (string book in books) File.WriteAllText(Path.Combine(Storage, "ROOT", book + ".txt"), book + " text.");
            return Do("launch");
        }

        [Fact]
        public void FirstLaunchCreatesTheSampleBookAndShowsTheHelp()
        {
            // The first launch opens the seven-page help with the previous button disabled on page
            // one.
            string screen = Phone.Launch();
            Assert.Contains("PreviousButton: previous | (disabled)", screen);
            Assert.Contains("PageNumTextBlock: 1 / 7", Do("tap NextButton", "tap PreviousButton"));
            // Six taps move from page 1 to page 7, where the close button replaces the next
            // button.
            for (int i = 0; i < 6; i++) screen = Do("tap NextButton");
            Assert.Contains("CloseButton: close", screen);
            Assert.DoesNotContain("NextButton", screen);
            // Closing the help on first launch raises a tip dialog, and answering it shows the
            // sample book as the most recent one.
            Assert.Contains("dialog: Tip", Do("tap CloseButton"));
            Assert.Contains("Recent1Title: Pride and Prejudice", Do("dialog 0"));
            Assert.Contains("[0] Pride and Prejudice", Do("swipe left Panorama"));
            Do("quit");
            // The auto-format setting is found in the settings file only after the app quits.
            Assert.Contains("AutoFormat>ON<", File.ReadAllText(Path.Combine(Storage, "__ApplicationSettings")));
        }

        [Fact]
        public void LibraryListsBooksSortsThemAndOpensOne()
        {
            Start("Alpha", "Zulu");
            // Each library entry shows its title and a date in the form dd/dd/dddd hh:mm.
            Assert.Matches(@"\[0\] Pride and Prejudice \| \d\d/\d\d/\d{4} \d\d:\d\d", Do("swipe left Panorama"));
            string byTitle = @"\[0\] Alpha\s+\[1\] Pride and Prejudice \|.*\s+\[2\] Zulu";
            // Sorting by title puts the sample book between Alpha and Zulu.
            Assert.Matches(byTitle, Do("tap SortByTitleButton"));
            // The title sort survives a relaunch, and its button stays disabled because that sort
            // is already active.
            string screen = Do("launch", "swipe left Panorama");
            Assert.Matches(byTitle, screen);
            Assert.Contains("SortByTitleButton: (disabled)", screen);
            screen = Do("tap FileListBox[2]");
            Assert.Contains("== TxtReadPage", screen);
            Assert.Contains("Zulu text.", screen);
        }

        [Fact]
        public void BookMenuRenamesPinsAndDeletes()
        {
            Start("Zulu");
            // Back must close the rename panel without renaming anything.
            Do("swipe left Panorama", "tap SortByTitleButton", "menu FileListBox[0] rename");
            Assert.DoesNotContain("FileRenamePanel", Do("back"));
            // After the sort, entry 0 is the sample book, so it becomes "Our Sample" and stays
            // first.
            string screen = Do("menu FileListBox[0] rename", "type BookNameTextBox Our Sample", "tap SaveBookNameButton");
            Assert.Contains("[0] Our Sample |", screen);
            Assert.Contains("Recent1Title: Our Sample", Do("swipe right Panorama"));

            // After the rename, Zulu is entry 1. The pin menu item toggles, so a first use pins it
            // and a second use unpins it.
            Assert.Contains("tile pinned: Zulu", Do("swipe left Panorama", "menu FileListBox[1] pin to start"));
            // The tile opens MainPage with the book path in the shortcut query, with its backslash
            // URL-encoded as %5C.
            Assert.Contains("1 Zulu /Pages/MainPage.xaml?shortcut=ROOT%5CZulu.txt", Do("tiles"));
            Assert.Contains("Zulu text.", Do("launch 1"));
            Assert.Contains("Recent1Title: Zulu", Do("back"));
            Assert.Contains("tile unpinned: Zulu", Do("swipe left Panorama", "menu FileListBox[1] pin to start"));

            // The book is pinned again here so that deleting it must also remove its tile.
            Do("menu FileListBox[1] pin to start");
            Assert.Contains("tile unpinned: Zulu", Do("menu FileListBox[1] delete"));
            Assert.DoesNotContain("Zulu", Do("swipe right Panorama"));
            Assert.False(File.Exists(Path.Combine(Storage, "ROOT", "Zulu.txt")));
        }

        [Fact]
        public void RecentShowsTheLastFourBooksReadAndReopensTheOpenBook()
        {
            // Sorted by title, entries 0 to 4 are A to E, ahead of the sample book.
            Start("A", "B", "C", "D", "E");
            Do("swipe left Panorama", "tap SortByTitleButton");
            for (int i = 0; i < 5; i++) Do("tap FileListBox[" + i + "]", "back");
            string screen = Do("swipe right Panorama");
            // After opening A to E in turn, the recent list holds only the last four, newest
            // first, and A has dropped out.
            Assert.Matches(@"(?s)Recent1Title: E\nRecent1Content: E text\..*Recent2Title: D\n.*Recent3Title: C\n.*Recent4Title: B\n", screen);
            Assert.Contains("C text.", Do("tap Recent3Button"));
            // A relaunch reopens the book that was open last, which is C.
            screen = Do("launch");
            Assert.Contains("== TxtReadPage", screen);
            Assert.Contains("C text.", screen);
        }

        [Fact]
        public void MenuOpensPagesAndLaunchesTasks()
        {
            Start();
            Assert.Contains("UpgradeButton: upgrade", Do("swipe right Panorama"));
            Assert.Contains("== SettingsPage", Do("tap settings"));
            Assert.Contains("== SleepSettingPage", Do("back", "tap sleep"));
            // The version text is checked, and the same version appears in the feedback subject
            // below.
            Assert.Contains("VersionTextBlock: version 2.4", Do("back", "tap about"));
            Assert.Contains("PageNumTextBlock: 1 / 7", Do("back", "tap help"));
            Assert.Contains("button: settings", Do("back"));
            Do("tap help");
            for (int i = 0; i < 6; i++) Do("tap NextButton");
            // The help opened from the menu closes without the tip dialog that the first launch
            // shows.
            Assert.DoesNotContain("dialog:", Do("tap CloseButton"));

            Assert.Contains("launch: store review of this app", Do("tap rate and review"));
            Assert.Contains("launch: email to support@mail.example subject \"TXT Reader 2.4 feedback\"", Do("tap send feedback"));
            Assert.Contains("launch: store page of this app", Do("tap UpgradeButton"));
        }

        [Fact]
        public void BackAsksBeforeLeaving()
        {
            Start();
            // Back on the main page asks first. Answer 1 stays on the page and answer 0 closes the
            // app.
            Assert.Contains("dialog: Exit TXT Reader?", Do("back"));
            Assert.Contains("== MainPage", Do("dialog 1"));
            Assert.Contains("(the app closed)", Do("back", "dialog 0"));
        }
    }
}
