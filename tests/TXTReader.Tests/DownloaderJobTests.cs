/*
 * Drives the download queue through the app's screens, starting from the Gutenberg Fiction
 * catalog, and checks both the downloading list and the .txt files that land under Storage/ROOT.
 * The first test queues two books and looks at the list while the first one is still running. The
 * second test takes the sites server offline so that a download fails. It then starts a new server
 * on the same port and queues the book again.
 */
using Sites;
using Xunit;

namespace TXTReader.Tests
{
    public class DownloaderJobTests : DownloadSession
    {
        private void OpenGutenbergFiction()
        {
            Load("[1] Fiction", "tap GutenbergImage");
            Load("[0] A Tale of Two Cities", "tap EntryListBox[1]");
        }

        private bool InLibrary(string name)
        {
            return File.Exists(Path.Combine(Storage, "ROOT", name + ".txt"));
        }

        [Fact]
        public void QueuedBooksDownloadOneAtATime()
        {
            OpenDownloads();
            OpenGutenbergFiction();
            Do("tap EntryListBox[0].DownloadImage", "tap EntryListBox[3].DownloadImage", "back");
            string screen = Do("tap DownloadingImage");
            // The second book still waits because only one download runs at a time, so its file
            // must not exist yet.
            Assert.Contains("Holmes | from Project Gutenberg | waiting", screen);
            Assert.False(InLibrary("The Adventures of Sherlock Holmes"));

            WaitFor("DownloadingListBox: 0 items");
            Assert.True(InLibrary("A Tale of Two Cities") && InLibrary("The Adventures of Sherlock Holmes"));
        }

        [Fact]
        public void AFailedDownloadShowsItsMessageAndCanBeQueuedAgain()
        {
            OpenDownloads();
            OpenGutenbergFiction();
            // With the server shut down, the queued request cannot connect, so the task ends as
            // failed and shows the message checked below.
            Sites.Dispose();
            Load("[0] A Tale of Two Cities | from Project Gutenberg | failed | Failed to download the file. Please check",
                "tap EntryListBox[0].DownloadImage", "back", "tap DownloadingImage");

            // The new server listens on the old port, so the addresses the app already holds reach
            // it again without being set up anew.
            using (SitesServer online = SitesServer.Start(null, Sites.Port))
            {
                Do("back");
                OpenGutenbergFiction();
                Load("DownloadingListBox: 0 items", "tap EntryListBox[0].DownloadImage", "back", "tap DownloadingImage");
            }
            Assert.True(InLibrary("A Tale of Two Cities"));
        }
    }
}
