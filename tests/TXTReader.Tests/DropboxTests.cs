/*
 * Signs in to Dropbox through the app's panorama and browses the account served by the sites
 * server. The first test checks the sign-in form's entry checks and that signing out brings back
 * the no-account dialog. The second test downloads three files into the library.
 */
using System.Text;
using Xunit;

namespace TXTReader.Tests
{
    public class DropboxTests : DownloadSession
    {
        [Fact]
        public void SignInChecksTheEntriesAndOpensTheBrowserAndSignOutForgetsTheAccount()
        {
            OpenDownloads();
            // Without a signed-in account, tapping Dropbox only raises this dialog; dismissing it
            // and swiping right reaches the sign-in form.
            Assert.Contains("dialog: No Dropbox account", Do("tap DropboxImage"));
            Assert.Contains("LoginButton: sign in", Do("dialog 0", "swipe right Panorama"));
            // An address with no dot after the at sign is rejected before any request is sent, and
            // each error dialog has to be dismissed with "dialog 0".
            Assert.Contains("Please enter a valid email address.", Do("type EmailTextBox reader@example", "tap LoginButton"));
            Assert.Contains("Please enter your password.", Do("dialog 0", "type EmailTextBox reader@example.com", "tap LoginButton"));
            Do("dialog 0", "type PasswordTextBox secret", "tap LoginButton");
            Assert.Contains("== BookDownloadPage", WaitFor("[3] Poems"));

            Assert.Contains("LogoutButton: sign out", Do("back"));
            Assert.Contains("LoginButton: sign in", Do("tap LogoutButton"));
            Assert.Contains("dialog: No Dropbox account", Do("back", "tap DropboxImage"));
        }

        [Fact]
        public void BrowsesFoldersAndDownloadsBooksIntoTheLibrary()
        {
            OpenDownloads();
            Do("tap DropboxImage", "dialog 0", "swipe right Panorama", "type EmailTextBox reader@example.com",
                "type PasswordTextBox secret", "tap LoginButton");
            // The folder is listed with 5 items; Readme.md must not appear among them.
            string screen = WaitFor("MetaDataListBox: 5 items");
            Assert.Contains("[0] Aesop's Fables.epub", screen);
            Assert.DoesNotContain("Readme.md", screen);
            Do("tap MetaDataListBox[3]");
            WaitFor("[0] The Raven.txt");
            Do("tap ParentFolderImage");
            WaitFor("[1] Notes (draft).txt");

            // Tapping the first three entries queues their downloads. Going back twice and swiping
            // right then reaches the library list, which should end up with all three books.
            Do("tap MetaDataListBox[0]", "tap MetaDataListBox[1]", "tap MetaDataListBox[2]", "back", "back", "swipe right Panorama");
            WaitFor("Aesop's Fables");
            screen = WaitFor("Peach Blossom Spring");
            Assert.Contains("FileListBox: 3 items", screen);
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The file on the server is GBK text. The library copy, read back with
            // File.ReadAllText's default encoding, must hold the same characters.
            Assert.Equal(Encoding.GetEncoding(936).GetString(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "dropbox", "Peach Blossom Spring.txt"))),
                File.ReadAllText(Path.Combine(Storage, "ROOT", "Peach Blossom Spring.txt")));
        }
    }
}
