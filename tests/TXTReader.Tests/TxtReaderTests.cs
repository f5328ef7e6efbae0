/*
 * Builds a 300-line UTF-8 book and checks that TxtReader pages forward and back without gaps or
 * overlaps. It also checks that offsets and percentages convert, that bookmarks can be added and
 * removed, that the reading position survives a restart, and that empty and missing files are
 * handled. Keep simulates what a page displays and reports that length back to the reader in
 * bytes.
 */
using System.IO.IsolatedStorage;
using System.Text;
using TXTReader.Model;
using TXTReader.Reader;
using TXTReader.Resources;
using Xunit;

namespace TXTReader.Tests
{
    public class TxtReaderTests : PhoneTest
    {
        private readonly string text;
        private readonly long length;

        public TxtReaderTests()
        {
            // Each line mixes one-byte ASCII, the two-byte é and three-byte CJK characters, so
            // byte offsets and character counts diverge.
            StringBuilder book = new StringBuilder();
            for (int i = 0; i < 300; i++)
            {
                book.Append("Line " + i + ": caf\u00e9 \u4e2d\u6587 and some more words.\r\n");
            }
            text = book.ToString();
            // The length is counted in bytes, the unit in which the reader measures the book.
            length = Encoding.UTF8.GetByteCount(text);
            FileHelper.CreateTxtFile("Book.txt", Encoding.UTF8.GetBytes(text));
        }

        // Like BoundedTextBlock: a page keeps a number of characters from the start (or from the end) of its block.
        private static string Keep(PageInfo page, int chars)
        {
            string content = page.BlockContent;
            // A BOTTOM-trimmed page keeps its leading characters and a TOP-trimmed page keeps its
            // trailing ones; both counts are clamped to the block length.
            string kept = page.PageTrimmingSide == TrimmingSideType.BOTTOM
                ? content.Substring(0, Math.Min(chars, content.Length))
                : content.Substring(content.Length - Math.Min(chars, content.Length));
            // a page is measured again on every render
            TxtReader.CalculatePageRange(page, Encoding.UTF8.GetByteCount(kept));
            TxtReader.CalculatePageRange(page, Encoding.UTF8.GetByteCount(kept));
            return kept;
        }

        /// <summary>
        /// The cases are small pages from the start, mid-size pages starting at byte 5000, and
        /// pages of up to 5000 characters from the start.
        /// </summary>
        [Theory]
        [InlineData(97, 0)]
        [InlineData(700, 5000)]
        [InlineData(5000, 0)]
        public void PagesCoverTheWholeBookBothWays(int chars, long start)
        {
            TxtReader reader = new TxtReader("ROOT\\Book.txt");
            reader.SetOffset(start);
            PageInfo first = reader.ReadCurrentPage();

            StringBuilder after = new StringBuilder();
            PageInfo page = first;
            for (int i = 0; page != null; i++)
            {
                // Adding i % 7 varies each page by 0 to 6 characters, so page breaks do not fall
                // at a fixed stride.
                after.Append(Keep(page, chars + i % 7));
                page = reader.ReadNextPage(page);
            }

            string before = "";
            page = first;
            // When the start is 0 there is no previous page, the loop never runs, and before stays
            // empty.
            while ((page = reader.ReadPreviousPage(page)) != null)
            {
                // Going backward, each page keeps the tail of its block, which must end exactly
                // where the following page began.
                page.PageTrimmingSide = TrimmingSideType.TOP;
                before = Keep(page, chars) + before;
            }

            // The text matches exactly only if no character is lost or repeated at any break,
            // including breaks inside multibyte runs.
            Assert.Equal(text, before + after);
            reader.Close();
        }

        [Fact]
        public void OffsetsAndPercentagesConvert()
        {
            TxtReader reader = new TxtReader("ROOT\\Book.txt");
            Assert.Equal(length, reader.GetBookLength());
            Assert.Equal(0, reader.GetOffsetByPercentage(0));
            Assert.Equal(length / 2, reader.GetOffsetByPercentage(50));
            // 100% maps to the last byte, length - 1, not to length.
            Assert.Equal(length - 1, reader.GetOffsetByPercentage(100));

            reader.SetOffsetByPecentage(50);
            Assert.InRange(reader.GetPercentage(), 50, 50.1);
            reader.SetOffset(5);
            Assert.Equal(5, reader.GetOffsetByPercentage(reader.GetPercentage()));

            // cafe is the byte offset of é; cafe + 1 falls between its two bytes, and the reader
            // moves forward to cafe + 2, the start of the following space.
            int cafe = Encoding.UTF8.GetByteCount(text.Substring(0, text.IndexOf('\u00e9')));
            reader.SetOffset(cafe + 1);
            Assert.Equal(cafe + 2, reader.BookInfo.LastReadFileOffset);
            Assert.StartsWith(" \u4e2d", reader.ReadCurrentPage().BlockContent);
            reader.Close();
        }

        [Fact]
        public void BookmarksAreAddedAndRemoved()
        {
            TxtReader reader = new TxtReader("ROOT\\Book.txt");
            reader.AddBookmark("Line 150...", length / 4);

            BookMark bookmark = Assert.Single(reader.BookInfo.BookMarks);
            Assert.Equal(length / 4, bookmark.FileOffset);
            // length / 4 is integer-divided, so the percentage may sit just under 25.
            Assert.InRange(bookmark.Percentage, 24.9, 25);
            Assert.Equal("Line 150...", bookmark.Description);

            reader.RemoveBookmark(bookmark);
            Assert.Empty(reader.BookInfo.BookMarks);
            reader.Close();
        }

        [Fact]
        public void CloseKeepsWhereTheReadingStopped()
        {
            long line20 = Encoding.UTF8.GetByteCount(text.Substring(0, text.IndexOf("Line 20:")));
            TxtReader reader = new TxtReader("ROOT\\Book.txt");
            reader.SetOffset(line20);
            reader.Close();
            // The flush and reset make the next reader load the offset that Close saved from
            // storage.
            SettingHelper.SaveSettingToStorageNow();
            IsolatedStorageSettings.Reset();

            reader = new TxtReader("ROOT\\Book.txt");
            Assert.Equal(line20, reader.BookInfo.LastReadFileOffset);
            Assert.StartsWith("Line 20:", reader.ReadThumnail());
            reader.Close();
        }

        [Fact]
        public void EmptyAndMissingBooks()
        {
            FileHelper.CreateTxtFile("Empty.txt", new byte[0]);
            TxtReader reader = new TxtReader("ROOT\\Empty.txt");
            PageInfo page = reader.ReadCurrentPage();
            Assert.Equal("", page.BlockContent);
            Assert.Null(reader.ReadNextPage(page));
            Assert.Null(reader.ReadPreviousPage(page));
            // For an empty file, the page is empty, there is no next or previous page, and the
            // percentage is 0.
            Assert.Equal(0, reader.GetPercentage());
            reader.Close();

            // A missing file throws TxtReaderException carrying the localized failure text.
            TxtReaderException e = Assert.Throws<TxtReaderException>(() => new TxtReader("ROOT\\Missing.txt"));
            Assert.Equal(AppResources.Other_FailedToOpenFile, e.Message);
        }
    }
}
