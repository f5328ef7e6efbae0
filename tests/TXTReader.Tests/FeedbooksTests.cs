/*
 * Drives the app through the Feedbooks catalogue as a user would: it opens a category, pages
 * forward, opens an entry, returns home and searches. It then downloads the single search hit, and
 * checks that the EPUB was turned into a text file under TEMP and its chapter labels were written
 * to the settings file. Finally it checks the image the reader takes from an entry with an
 * embedded picture.
 */
using TXTReader.Atom;
using Xunit;

namespace TXTReader.Tests
{
    public class FeedbooksTests : DownloadSession
    {
        [Fact]
        public void BrowsesSearchesAndDownloadsAnEpubConvertedWithItsChapters()
        {
            OpenDownloads();
            Load("[1] Fiction", "tap FeedbooksImage");
            Load("[4] next page", "tap EntryListBox[1]");
            Load("[0] Treasure Island", "tap EntryListBox[4]");
            Load("[0] Essays", "tap HomeImage");
            string screen = Load("[0] The War of the Worlds | H. G. Wells", "tap SearchImage", "type SearchTextBox war of", "key SearchTextBox Enter");
            // Searching for "war of" must narrow the list to exactly one entry.
            Assert.Contains("EntryListBox: 1 items", screen);

            Load("The War of the Worlds", "tap EntryListBox[0].DownloadImage", "back", "swipe right Panorama");
            // A downloaded EPUB is stored as converted plain text under TEMP, named after the book
            // title, not kept as the EPUB itself.
            string text = File.ReadAllText(Path.Combine(Storage, "TEMP", "The War of the Worlds.txt"));
            Assert.Contains("The Eve of the War", text);
            Assert.Contains("Then came the night of the first falling star.", text);
            // The settings file holds the chapter list in serialized form, so a chapter label
            // found there shows the chapters were saved with the book.
            Assert.Contains("Label>The Falling Star<", File.ReadAllText(Path.Combine(Storage, "__ApplicationSettings")));

            // an entry with an embedded image shows that image
            Assert.Equal(Convert.FromBase64String(EmbeddedPng), ShownImage(FeedbooksReader.getImageFromEntry, "http://www.feedbooks.com/shelf/fiction.atom"));
        }
    }
}
