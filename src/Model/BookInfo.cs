/*
 * Serializable per-book state: path, reading position, bookmarks, display settings, title, author,
 * cover, chapter list and a version number. Path and CoverImageUri keep their raw text and
 * URL-decode it on every read.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Runtime.Serialization;
using System.Windows.Media;

namespace TXTReader.Model
{
    [DataContract]
    public class BookInfo
    {
        /// <summary>
        /// BookMarks and Chapters are not created here and stay null, so a caller must assign them
        /// before adding to them.
        /// </summary>
        public BookInfo(string path)
        {
            Path = path;
            LastReadFileOffset = 0;
            Version = 2.3;
        }

        private string path;
        [DataMember]
        public string Path
        {
            // UrlDecode turns escapes into characters, so a stored "My%20Book.txt" reads back as
            // "My Book.txt". Serialization reads through this getter, so the decoded form is what
            // gets written out.
            get { return HttpUtility.UrlDecode(path); }
            set { path = value; }
        }

        [DataMember]
        public long LastReadFileOffset { get; set; }

        [DataMember]
        public ObservableCollection<BookMark> BookMarks { get; set; }

        [DataMember]
        public double FontSize { get; set; }

        [DataMember]
        public Color BackgroundColor { get; set; }

        [DataMember]
        public Color ForegroundColor { get; set; }

        [DataMember]
        public DateTime LastReadDateTime { get; set; }

        [DataMember]
        public AutoFormatState AutoFormat { get; set; }

        [DataMember]
        public string FontFamily { get; set; }

        [DataMember]
        public double LineHeight { get; set; }

       [DataMember]
        public string Title { get; set; }

        private string coverImageUri;

        [DataMember]
        public string CoverImageUri
        {
            // This decodes the same way as Path: the raw value is kept in the field and decoded on
            // each read.
            get { return HttpUtility.UrlDecode(coverImageUri); }
            set { coverImageUri = value; }
        }

        [DataMember]
        public string Author { get; set; }

        [DataMember]
        public DateTime CreatedDateTime { get; set; }

        [DataMember]
        public double LastReadPercentage { get; set; }

        [DataMember]
        public ObservableCollection<BookChapter> Chapters { get; set; }

        [DataMember]
        public string NcxUri { get; set; }

        [DataMember]
        public double Version { get; set; }
    }
}
