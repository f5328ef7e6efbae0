/*
 * Drives the in-app browser from the downloads page. It covers navigation, back and refresh,
 * rejected ZIP links, and saving text and EPUB links under a suggested name. It also manages
 * favorites, the home page and recommended sites. Open types an address, presses Enter and waits
 * for the given screen text. Saved files are compared with the copies that Served locates.
 */
using System.Text;
using Xunit;

namespace TXTReader.Tests
{
    public class WebTests : DownloadSession
    {
        private string Open(string address, string shown)
        {
            Do("type URLTextBox " + address, "key URLTextBox Enter");
            return WaitFor(shown);
        }

        private static string Served(string name)
        {
            // These local files are the content the test serves for books.example, so they are
            // compared with what the app saved.
            return Path.Combine(AppContext.BaseDirectory, "data", "web", "books.example", name);
        }

        [Fact]
        public void BrowsesAndSavesTheBooksItFinds()
        {
            OpenDownloads();
            Do("tap WebImage");
            WaitFor("browser http://www.gutenberg.org/: Project Gutenberg");
            Open("books.example", "browser http://books.example/: Free Books");
            // Going back to the first page disables the back button.
            Assert.Contains("[back (disabled)]", Do("appbar back"));
            WaitFor("browser http://www.gutenberg.org/");
            Do("tap RefreshImage");
            WaitFor("browser http://www.gutenberg.org/");
            // A ZIP link opens no save form; only the message is shown.
            Open("http://books.example/stories.zip", ".ZIP files are not supported.");

            // The suggested name drops the ".txt" extension and decodes %20 to a space.
            Open("http://books.example/The%20Tell-Tale%20Heart.txt", "FileNameTextBox: [The Tell-Tale Heart]");
            Assert.Contains("\"The Tell-Tale Heart\" was added to downloads", Do("tap SaveFileButton"));
            // This URL has no usable file name, yet "The Open Window" is suggested; the body is
            // saved as The Open Window.txt and compared with the served "download" file.
            Open("http://books.example/download?book=7", "FileNameTextBox: [The Open Window]");
            Do("tap SaveFileButton");
            Open("http://books.example/download?book=8", "FileNameTextBox: [The Open Window]");
            // This second offer is backed out of without saving.
            Do("back");
            Open("http://books.example/peach-blossom-spring.txt", "FileNameTextBox: [peach-blossom-spring]");
            Do("tap SaveFileButton");
            Open("http://books.example/A%20Christmas%20Carol.epub", "FileNameTextBox: [A Christmas Carol]");
            Do("tap SaveFileButton", "back", "swipe right Panorama");
            // The saved EPUB appears by name in the panorama's list.
            WaitFor("A Christmas Carol");

            Assert.Equal(File.ReadAllText(Served("The Tell-Tale Heart.txt")), File.ReadAllText(Path.Combine(Storage, "ROOT", "The Tell-Tale Heart.txt")));
            Assert.Equal(File.ReadAllText(Served("download")), File.ReadAllText(Path.Combine(Storage, "ROOT", "The Open Window.txt")));
            // Code page 936 is available on .NET only after CodePagesEncodingProvider is
            // registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The served bytes decoded as code page 936 must equal the saved file read as UTF-8,
            // so the download was re-encoded when saved.
            Assert.Equal(Encoding.GetEncoding(936).GetString(File.ReadAllBytes(Served("peach-blossom-spring.txt"))),
                File.ReadAllText(Path.Combine(Storage, "ROOT", "peach-blossom-spring.txt")));
        }

        [Fact]
        public void KeepsFavoritesAndTheHomePageAndRecommendsWebsites()
        {
            OpenDownloads();
            Do("tap WebImage");
            Open("books.example", "browser http://books.example/: Free Books");
            // The favorite is named after the host by default.
            Assert.Contains("\"books.example\" was added to favorites", Do("appbar add to favorites", "tap SaveFavoriteButton"));
            Do("appbar favorites", "menu FavoriteListBox[0] edit", "type FavoriteNameTextBox Free books", "tap SaveFavoriteButton");
            Assert.Contains("[0] Free books | http://books.example/", Do("appbar favorites"));
            // Deleting the renamed favorite leaves the list empty.
            Assert.Contains("FavoriteListBox: 0 items", Do("menu FavoriteListBox[0] delete"));
            Assert.Contains("Home page saved", Do("back", "appbar set as home page"));

            string screen = Do("appbar recommended");
            Assert.Contains("[0] Project Gutenberg", screen);
            Assert.Contains("[1] Free Books", screen);
            Do("tap RecommendationListBox[0]");
            WaitFor("browser http://www.gutenberg.org/");
            // Home opens books.example, the page saved as the home page above.
            Do("appbar home");
            WaitFor("browser http://books.example/");
            // Recommending a website opens an email.
            Assert.Contains("launch: email to", Do("appbar recommend a website"));
        }
    }
}
