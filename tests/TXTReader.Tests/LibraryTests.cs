/*
 * Exercises the library helpers directly, without the phone UI. Each test starts from the empty
 * isolated store that PhoneTest sets up. A plain text book is saved and listed. An EPUB built in
 * memory is converted to text with its title, author and chapter offsets. An EPUB lacking its
 * package files must throw and leave neither a file nor a setting behind.
 */
using System.IO.Compression;
using System.Text;
using TXTReader.Model;
using TXTReader.Reader;
using Xunit;

namespace TXTReader.Tests
{
    public class LibraryTests : PhoneTest
    {
        [Fact]
        public void TxtBookIsSavedAndListedWithItsTitle()
        {
            // A result above zero counts as a successful save.
            Assert.True(FileHelper.CreateTxtFile("My Book.txt", Encoding.UTF8.GetBytes("Once upon a time.")) > 0);

            FileInformation info = Assert.Single(FileHelper.GetAllFileInfos());
            Assert.Equal("My Book.txt", info.Name);
            Assert.Equal("My Book", info.DisplayName);
            Assert.NotEqual("", info.DateTimeDisplay);
            // Stored paths are relative to the store, use a backslash and carry the ROOT folder
            // prefix.
            Assert.Equal("ROOT\\My Book.txt", info.BookInfo.Path);
            // The title is the file name without its folder and its .txt extension.
            Assert.Equal("a", TxtReaderUtilities.GetBookTitle("ROOT\\a.txt"));
        }

        [Fact]
        public void EpubBookIsConvertedToTextWithChapters()
        {
            // The book is listed under its EPUB name, but its settings are keyed by the converted
            // text path under TEMP.
            FileHelper.CreateEpubFile("Tales.epub", Epub(true));

            Assert.Equal("Tales.epub", Assert.Single(FileHelper.GetAllFileInfos()).Name);
            BookInfo book = (BookInfo)SettingHelper.GetSetting("TEMP\\Tales.txt");
            Assert.Equal("Two Tales", book.Title);
            Assert.Equal("A. Writer", book.Author);
            // Chapter labels come from the navLabel texts in the NCX navMap, in document order.
            Assert.Equal(new[] { "One", "Two" }, book.Chapters.Select(c => c.Label));

            TxtReader reader = new TxtReader("TEMP\\Tales.txt");
            // The accented character checks that non-ASCII text survives the conversion.
            Assert.Contains("First tale, caf\u00e9.", reader.ReadCurrentPage().BlockContent);
            // The second chapter's offset points at its text, even though its NCX link carries a
            // #start fragment.
            reader.SetOffset(book.Chapters[1].FileOffset);
            Assert.StartsWith("Second tale.", reader.ReadCurrentPage().BlockContent.TrimStart());
            // The reader is closed before the base Dispose deletes the store directory.
            reader.Close();
        }

        [Fact]
        public void BrokenEpubRaisesAndLeavesNoBook()
        {
            // Without container.xml the package cannot be located, so conversion must throw
            // EpubParseException.
            Assert.Throws<EpubParseException>(() => FileHelper.CreateEpubFile("Broken.epub", Epub(false)));

            // A failed conversion must leave no listed file and no setting for the text it would
            // have made.
            Assert.Empty(FileHelper.GetAllFileInfos());
            Assert.Null(SettingHelper.GetSetting("TEMP\\Broken.txt"));
        }

        /// <summary>
        /// Builds a small EPUB archive in memory. With complete set to false, it holds only the
        /// mimetype entry.
        /// </summary>
        private static byte[] Epub(bool complete)
        {
            MemoryStream memory = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create))
            {
                // The mimetype entry is added first, which is where EPUB places it.
                Add(zip, "mimetype", "application/epub+zip");
                if (complete)
                {
                    // container.xml points at OEBPS/content.opf, so every href in the OPF and NCX
                    // resolves relative to OEBPS.
                    Add(zip, "META-INF/container.xml", "<container xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\" version=\"1.0\"><rootfiles>"
                        + "<rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>");
                    Add(zip, "OEBPS/content.opf", "<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"2.0\">"
                        + "<metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>Two Tales</dc:title><dc:creator>A. Writer</dc:creator></metadata>"
                        + "<manifest><item id=\"ncx\" href=\"toc.ncx\" media-type=\"application/x-dtbncx+xml\"/>"
                        + "<item id=\"c1\" href=\"text/one.html\" media-type=\"application/xhtml+xml\"/>"
                        + "<item id=\"c2\" href=\"text/two.html\" media-type=\"application/xhtml+xml\"/></manifest>"
                        + "<spine toc=\"ncx\"><itemref idref=\"c1\"/><itemref idref=\"c2\"/></spine></package>");
                    Add(zip, "OEBPS/toc.ncx", "<ncx xmlns=\"http://www.daisy.org/z3986/2005/ncx/\" version=\"2005-1\"><navMap>"
                        + "<navPoint id=\"p1\"><navLabel><text>One</text></navLabel><content src=\"text/one.html\"/></navPoint>"
                        + "<navPoint id=\"p2\"><navLabel><text>Two</text></navLabel><content src=\"text/two.html#start\"/></navPoint>"
                        + "</navMap></ncx>");
                    Add(zip, "OEBPS/text/one.html", "<html><head><title>One</title></head><body><p>First tale, caf\u00e9.</p></body></html>");
                    Add(zip, "OEBPS/text/two.html", "<html><head><title>Two</title></head><body><p id=\"start\">Second tale.</p></body></html>");
                }
            }
            // ToArray runs only after the using block, because disposing the ZipArchive writes the
            // central directory; bytes taken earlier would be an unreadable archive.
            // MemoryStream.ToArray still works after the stream is closed.
            return memory.ToArray();
        }

        private static void Add(ZipArchive zip, string name, string content)
        {
            // StreamWriter on a stream writes UTF-8 without a byte-order mark, and disposing it
            // flushes and closes the entry.
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
            {
                writer.Write(content);
            }
        }
    }
}
