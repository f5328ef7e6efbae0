/*
 * Drives the app through the Gutenberg catalogue: it browses a category, pages forward, moves to
 * the parent folder and searches for one book. It then downloads that book and compares the saved
 * library file with the source file the download came from. Finally it checks the image the reader
 * takes from an entry with an embedded picture.
 */
using TXTReader.Atom;
using Xunit;

namespace TXTReader.Tests
{
    public class GutenbergTests : DownloadSession
    {
        [Fact]
        public void BrowsesSearchesAndDownloadsABookIntoTheLibrary()
        {
            OpenDownloads();
            Load("[1] Fiction", "tap GutenbergImage");
            Load("[4] next page", "tap EntryListBox[1]");
            Load("[0] The Adventures of Tom", "tap EntryListBox[4]");
            Load("[0] Children", "tap ParentFolderImage");
            string screen = Load("[0] Peter Pan | J. M. Barrie", "tap SearchImage", "type SearchTextBox peter", "key SearchTextBox Enter");
            Assert.Contains("EntryListBox: 1 items", screen);

            Load("Peter Pan", "tap EntryListBox[0].DownloadImage", "back", "swipe right Panorama");
            // The source file served for this book is read from the test's data folder, so the
            // download can be compared byte for byte.
            byte[] text = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "gutenberg", "Children", "16.txt"));
            // The source begins with the UTF-8 byte-order mark EF BB BF.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, text.Take(3));
            // The library copy under ROOT must equal the source with those three bytes removed, so
            // downloads strip the mark but change nothing else.
            Assert.Equal(text.Skip(3), File.ReadAllBytes(Path.Combine(Storage, "ROOT", "Peter Pan.txt")));

            // an entry with an embedded image shows that image
            Assert.Equal(Convert.FromBase64String(EmbeddedPng), ShownImage(GutenbergReader.getImageFromEntry, "http://m.gutenberg.org/ebooks/author/37"));
        }
    }
}
