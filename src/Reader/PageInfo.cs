using TXTReader.Model;

namespace TXTReader.Reader
{
    /// <summary>
    /// A block of the book (byte range [BlockStartIndex, BlockEndIndex) of the file) handed to a page,
    /// and the part of it the page shows once rendered: [PageStartIndex, PageEndIndex).
    /// </summary>
    public class PageInfo
    {
        public PageInfo(string blockContent, long blockStartIndex, long blockEndIndex, TrimmingSideType pageTrimmingSide)
        {
            BlockContent = blockContent;
            BlockStartIndex = blockStartIndex;
            BlockEndIndex = blockEndIndex;
            // The page range starts as the whole block and is narrowed once rendered. Indices are
            // file byte offsets, so they need not match character positions in BlockContent.
            PageStartIndex = blockStartIndex;
            PageEndIndex = blockEndIndex;
            PageTrimmingSide = pageTrimmingSide;
        }

        public string BlockContent { get; private set; }

        public long PageStartIndex { get; internal set; }

        public TrimmingSideType PageTrimmingSide { get; set; }

        public bool IsPageRenderComplete { get; internal set; }

        internal long PageEndIndex { get; set; }

        internal long BlockStartIndex { get; private set; }

        internal long BlockEndIndex { get; private set; }
    }
}
