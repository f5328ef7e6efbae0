/*
 * Queues two Peter Pan books from the catalog and meets the exit-while-downloading dialog on the
 * way out. It then sees the second book waiting in the downloading list and clears the list with
 * DeleteImage. Once the list is clear, backing out gives the plain exit dialog.
 */
using Xunit;

namespace TXTReader.Tests
{
    public class DownloadingPageTests : DownloadSession
    {
        [Fact]
        public void QueuedTasksAreListedAndCleared()
        {
            OpenDownloads();
            Do("tap GutenbergImage");
            WaitFor("[1] Fiction");
            Do("tap EntryListBox[0]");
            WaitFor("[1] Peter Pan");
            Do("tap EntryListBox[0].DownloadImage", "tap EntryListBox[1].DownloadImage", "back");
            Assert.Contains("dialog: Exit while downloading?", Do("back"));
            string screen = Do("dialog 1", "tap DownloadingImage");
            Assert.Contains("Peter Pan | from Project Gutenberg | waiting", screen);
            Assert.Contains("DownloadingListBox: 0 items", Do("tap DeleteImage"));
            Assert.Contains("dialog: Exit TXT Reader?", Do("back", "back"));
        }
    }
}
