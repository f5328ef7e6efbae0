/*
 * Reads a UTF-8 book from isolated storage a block at a time, by byte offset. The constructor
 * opens the stream and loads the saved BookInfo, or creates one. The page readers decode a block
 * of up to BLOCK_SIZE bytes after or before a position into a PageInfo. CalculatePageRange then
 * fixes which part of that block the page shows, and ReadNextPage and ReadPreviousPage continue
 * from that range, so it must run first. BookInfo.LastReadFileOffset is the shared reading
 * position, and Close saves BookInfo and releases the stream.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;
using TXTReader.Model;
using TXTReader.Resources;

namespace TXTReader.Reader
{
    /// <summary>
    /// Reads a UTF-8 book in blocks. All positions are byte offsets into the file.
    /// </summary>
    public class TxtReader
    {
        // more than one page can show, even at the smallest font
        private const int BLOCK_SIZE = 4096;
        /// <summary>
        /// Bytes read for the ReadThumnail preview, before its end is moved to a character start.
        /// </summary>
        private const int THUMNAIL_SIZE = 1024;

        /// <summary>
        /// Storage and stream stay open from the constructor until Close; every read seeks
        /// fileStream.
        /// </summary>
        private IsolatedStorageFile isolatedStorage;
        private IsolatedStorageFileStream fileStream;
        /// <summary>
        /// Taken once at open; the alignment, end-of-book checks and percentages all clamp against
        /// it.
        /// </summary>
        private long bookLength;

        public BookInfo BookInfo { get; private set; }

        public TxtReader(string path)
        {
            // Any failure while opening or loading info disposes whatever was opened and surfaces
            // as a TxtReaderException.
            try
            {
                // a bare file name from an old version
                if (!FileHelper.FileExistsReal(path) && FileHelper.FileExists(path))
                {
                    // The resolved path is used from here on, so BookInfo is looked up and saved
                    // under it.
                    path = FileHelper.GetTxtRealFilePath(path);
                }
                isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                fileStream = isolatedStorage.OpenFile(path, FileMode.Open, FileAccess.Read);
                bookLength = fileStream.Length;

                BookInfo = FileHelper.GetBookInfo(path);
                // First open of this book: the new info is saved at once, so the next open finds
                // it.
                if (BookInfo == null)
                {
                    BookInfo = new BookInfo(path);
                    BookInfo.CreatedDateTime = DateTime.Now;
                    BookInfo.Title = TxtReaderUtilities.GetBookTitle(path);
                    SettingHelper.SaveSetting(path, BookInfo);
                }
            }
            catch (Exception)
            {
                if (fileStream != null)
                {
                    fileStream.Dispose();
                }
                if (isolatedStorage != null)
                {
                    isolatedStorage.Dispose();
                }
                throw new TxtReaderException(AppResources.Other_FailedToOpenFile);
            }
        }

        public PageInfo ReadCurrentPage()
        {
            long start = AlignToCharStart(BookInfo.LastReadFileOffset);
            // Writing the aligned value back corrects a saved offset that fell inside a character.
            BookInfo.LastReadFileOffset = start;
            // Near the end the block is shorter: with a 5000-byte book and offset 3000, the end
            // clamps to 5000.
            return ReadPage(start, AlignToCharStart(start + BLOCK_SIZE), TrimmingSideType.BOTTOM);
        }

        // null at the end of the book
        public PageInfo ReadNextPage(PageInfo current)
        {
            long start = AlignToCharStart(current.PageEndIndex);
            // PageEndIndex is set by CalculatePageRange, so this needs a page that has been
            // rendered.
            if (start >= bookLength)
            {
                return null;
            }
            return ReadPage(start, AlignToCharStart(start + BLOCK_SIZE), TrimmingSideType.BOTTOM);
        }

        // null at the beginning of the book; the block ends where the current page starts
        public PageInfo ReadPreviousPage(PageInfo current)
        {
            long end = current.PageStartIndex;
            if (end <= 0)
            {
                return null;
            }
            // A start before the file clamps to 0: a page starting at 1000 reads block 0..1000.
            // Alignment only moves forward, so the block may be up to 3 bytes shorter than 4096.
            return ReadPage(AlignToCharStart(end - BLOCK_SIZE), end, TrimmingSideType.TOP);
        }

        /// <summary>
        /// Fixes the range a page shows from the UTF-8 length of the text it kept: the start of the block
        /// for the BOTTOM side, the end of the block for the TOP side. Called again on every render.
        /// </summary>
        public static void CalculatePageRange(PageInfo pageInfo, int actualTextLengthInBytes)
        {
            // The kept length is clamped into 0..block size.
            long length = Math.Max(0, Math.Min(actualTextLengthInBytes, pageInfo.BlockEndIndex - pageInfo.BlockStartIndex));
            string content = pageInfo.BlockContent;
            if (length == 0 && content.Length > 0)
            {
                // show at least one character, or the page would never move
                string c = pageInfo.PageTrimmingSide == TrimmingSideType.BOTTOM ? content.Substring(0, 1) : content.Substring(content.Length - 1);
                // For example, a first character of three UTF-8 bytes gives length 3.
                length = Math.Min(Encoding.UTF8.GetByteCount(c), pageInfo.BlockEndIndex - pageInfo.BlockStartIndex);
            }

            // BOTTOM example: block 8192..12288 keeping 1500 bytes gives page 8192..9692. TOP with
            // block 4096..8192 gives 6692..8192.
            if (pageInfo.PageTrimmingSide == TrimmingSideType.BOTTOM)
            {
                pageInfo.PageStartIndex = pageInfo.BlockStartIndex;
                pageInfo.PageEndIndex = pageInfo.BlockStartIndex + length;
            }
            else
            {
                pageInfo.PageStartIndex = pageInfo.BlockEndIndex - length;
                pageInfo.PageEndIndex = pageInfo.BlockEndIndex;
            }
            pageInfo.IsPageRenderComplete = true;
        }

        public long GetBookLength()
        {
            return bookLength;
        }

        public double GetPercentage()
        {
            return GetPercentage(BookInfo.LastReadFileOffset);
        }

        private double GetPercentage(long offset)
        {
            // An empty book gives 0 rather than dividing by zero.
            if (bookLength == 0)
            {
                return 0;
            }
            // For example, offset 2500 of 10000 gives 25.
            return Math.Min(100, offset * 100.0 / bookLength);
        }

        public long GetOffsetByPercentage(double percentage)
        {
            // With length 10000, 100% rounds to 10000 and clamps to 9999; a negative value gives
            // 0, as does an empty book.
            return Math.Max(0, Math.Min((long)Math.Round(bookLength * percentage / 100), bookLength - 1));
        }

        public void SetOffsetByPecentage(double percentage)
        {
            SetOffset(GetOffsetByPercentage(percentage));
        }

        public void SetOffset(long offset)
        {
            // Takes effect at the next ReadCurrentPage, which reads from this offset.
            BookInfo.LastReadFileOffset = AlignToCharStart(offset);
        }

        public void AddBookmark(string description, long fileOffset)
        {
            // The list is created on first use because saved info may have none; it is saved with
            // BookInfo on Close.
            if (BookInfo.BookMarks == null)
            {
                BookInfo.BookMarks = new ObservableCollection<BookMark>();
            }
            BookMark bookmark = new BookMark();
            bookmark.FileOffset = fileOffset;
            // The percentage is fixed when the bookmark is added.
            bookmark.Percentage = GetPercentage(fileOffset);
            bookmark.Description = description;
            BookInfo.BookMarks.Add(bookmark);
        }

        public void RemoveBookmark(BookMark bookmark)
        {
            if (BookInfo.BookMarks != null)
            {
                BookInfo.BookMarks.Remove(bookmark);
            }
        }

        // the text from where the reading stopped
        public string ReadThumnail()
        {
            long start = AlignToCharStart(BookInfo.LastReadFileOffset);
            return Encoding.UTF8.GetString(ReadBytes(start, AlignToCharStart(start + THUMNAIL_SIZE)));
        }

        public void Close()
        {
            // Saving comes before disposal, so the reading position and bookmarks persist; after
            // this no read can run.
            SettingHelper.SaveSetting(BookInfo.Path, BookInfo);
            fileStream.Dispose();
            isolatedStorage.Dispose();
        }

        private PageInfo ReadPage(long blockStart, long blockEnd, TrimmingSideType trimmingSide)
        {
            // Both ends are aligned by the callers, so decoding never starts or ends inside a
            // character.
            return new PageInfo(Encoding.UTF8.GetString(ReadBytes(blockStart, blockEnd)), blockStart, blockEnd, trimmingSide);
        }

        private byte[] ReadBytes(long start, long end)
        {
            // ReadExactly throws if the file holds fewer bytes; callers keep the ends within
            // bookLength.
            byte[] bytes = new byte[end - start];
            fileStream.Position = start;
            fileStream.ReadExactly(bytes, 0, bytes.Length);
            return bytes;
        }

        // moves an offset inside the book forward past the continuation bytes of a UTF-8 character
        private long AlignToCharStart(long offset)
        {
            // At most 3 bytes are read because a UTF-8 character has at most 3 continuation bytes.
            // For E4 B8 AD, an offset on B8 skips B8 and AD. The result never exceeds bookLength.
            offset = Math.Max(0, Math.Min(offset, bookLength));
            byte[] bytes = ReadBytes(offset, Math.Min(offset + 3, bookLength));
            int i = 0;
            while (i < bytes.Length && (bytes[i] & 0xC0) == 0x80)
            {
                i++;
            }
            return offset + i;
        }
    }
}
