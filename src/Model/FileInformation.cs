/*
 * Wraps a file name and its optional BookInfo into display values for a book list: title, cover
 * image, last-used date, author and reading progress. When BookInfo or the needed field is
 * missing, each property falls back to the file name, a default icon, an empty string, null or
 * zero.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TXTReader.Reader;

namespace TXTReader.Model
{
    public class FileInformation
    {
        public BookInfo BookInfo { get; set; }
        public String Name { get; set; }
        /// <summary>
        /// Uses the book title when present, otherwise the file name without its extension, e.g.
        /// "novel.txt" becomes "novel".
        /// </summary>
        public String DisplayName 
        {
            get
            {
                if (BookInfo != null && !String.IsNullOrEmpty(BookInfo.Title))
                {
                    return BookInfo.Title;
                }

                return Path.GetFileNameWithoutExtension(Name);
            }
        }
        public ImageSource CoverImageSource 
        {
            get
            {
                // A stored cover that is not yet thumbnail-sized is shrunk once. The new thumbnail
                // URI replaces the old one in BookInfo and is saved under BookInfo.Path, so later
                // reads take the direct branch.
                if (BookInfo != null && !String.IsNullOrEmpty(BookInfo.CoverImageUri))
                {
                    try
                    {
                        BitmapImage thumnailImage = FileHelper.ReadImage(BookInfo.CoverImageUri);

                        if (FileHelper.IsThumnail(thumnailImage))
                        {
                            return thumnailImage;
                        }
                        else
                        {
                            string thumnailUri = FileHelper.CreateImageThumnail(thumnailImage, BookInfo.CoverImageUri);
                            BookInfo.CoverImageUri = thumnailUri;

                            SettingHelper.SaveSetting(BookInfo.Path, BookInfo);

                            return FileHelper.ReadImage(BookInfo.CoverImageUri);
                        }
                    }catch{}

                    return null;
                }
                else
                {
                    // Without a stored cover, a bundled icon is picked by file type: EPUB, TXT, or
                    // a generic book icon for anything else.
                    String defaultCoverImageUri = null;

                    if (FileHelper.isEpubFile(Name))
                    {
                        defaultCoverImageUri = "/Images/icon.epub.128.png";
                    }
                    else if (FileHelper.isTxtFile(Name))
                    {
                        defaultCoverImageUri = "/Images/icon.txt.128.png";
                    }
                    else
                    {
                        defaultCoverImageUri = "/Images/icon.book.128.png";
                    }

                    return new BitmapImage(new Uri(defaultCoverImageUri, UriKind.Relative));
                }
            }
        }
        /// <summary>
        /// The last-read time wins over the creation time. A value of zero ticks counts as unset,
        /// and with neither set the result is empty.
        /// </summary>
        public String DateTimeDisplay 
        {
            get
            {
                if (BookInfo != null)
                {
                    if (BookInfo.LastReadDateTime != null && BookInfo.LastReadDateTime.Ticks != 0)
                    {
                        return BookInfo.LastReadDateTime.ToString("MM/dd/yyyy HH:mm");
                    }
                }

                if (BookInfo != null)
                {
                    if (BookInfo.CreatedDateTime != null && BookInfo.CreatedDateTime.Ticks != 0)
                    {
                        return BookInfo.CreatedDateTime.ToString("MM/dd/yyyy HH:mm");
                    }
                }

                return "";
            }
        }
        public String Author 
        {
            get
            {
                String author = null;
                if (BookInfo != null)
                {
                    author = BookInfo.Author;
                }

                return author;
            }
        }
        public Double LastReadPercentage 
        {
            get
            {
                if (BookInfo != null)
                {
                    return BookInfo.LastReadPercentage;
                }

                return 0.00;
            }
        }
        /// <summary>
        /// Formats with two decimals and a percent sign, e.g. 7.5 gives "7.50%", and a missing
        /// BookInfo gives "0.00%".
        /// </summary>
        public String LastReadPercentageDisplay
        {
            get
            {
                return String.Format("{0:0.00}", LastReadPercentage) + "%";
            }
        }
    }
}
