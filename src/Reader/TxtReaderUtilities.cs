/*
 * Static helpers shared across the reader. They cover visual-tree searches, email and percentage
 * checks, filters for Dropbox entries and the recent-files list, text reflowing for display,
 * background image loading, book title derivation, hex color parsing and a throttled download of a
 * remote XML app configuration. The two Format methods depend on the Trim methods and on a marker
 * string. Paragraph breaks are first swapped for the marker, single line breaks are then
 * rewritten, and finally the marker is turned back into line breaks, so the two kinds of break are
 * handled differently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows.Media.Imaging;

namespace TXTReader.Reader
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Microsoft.Phone.Controls;
    using System.Text.RegularExpressions;
    using Microsoft.Phone.Marketplace;
    using System.Net;
    using System.Xml.Serialization;
    using TXTReader.Model;
    using System.Globalization;
    using System.Windows.Threading;

    public class TxtReaderUtilities
    {
        /// <summary>
        /// Matches a local part of allowed characters in dot-separated runs, an @, then one or more
        /// domain labels each ending in a dot, and a final label. Labels start and end with a
        /// letter or digit and may hold hyphens inside. The pattern has no anchors, so IsValidEmail
        /// adds ^ and $.
        /// </summary>
        public const string MatchEmailPattern =
            @"[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*" +
            @"@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?";
         /// <summary>
         /// Temporary marker the Format methods put in place of paragraph breaks and later turn
         /// back into line breaks.
         /// </summary>
         public static readonly string DEADBEAF = "DEADP0RK";
         /// <summary>
         /// Isolated storage file name that ReadBackground loads for a customized background.
         /// </summary>
         public static string BACKGROUND_FILE_NAME = "rexu_background.jpg";
         public static string SUPPORT_EMAIL = "support@mail.example";

        /// <summary>
        /// Walks up the visual tree from the control's parent and returns the nearest ancestor of
        /// type T; the control itself is not tested. The walk ends with null at the root, or at a
        /// parent that is not a UIElement, since the as-cast turns that parent into null.
        /// </summary>
        public static T FindParent<T>(UIElement control) where T : UIElement
        {
            UIElement parent = VisualTreeHelper.GetParent(control) as UIElement;
            if (parent != null)
            {
                if (parent is T)
                {
                    return parent as T;
                }
                else
                {
                    return FindParent<T>(parent);
                }
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Depth-first pre-order search: each child is tested before its own descendants and before
        /// its later siblings, so the first match in tree order wins. parentElement itself is never
        /// returned, and the result is null when nothing matches.
        /// </summary>
        public static T FindFirstElementInVisualTree<T>(DependencyObject parentElement) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parentElement);
            if (count == 0)
            {
                return null;
            }

            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parentElement, i);

                if (child != null && child is T)
                {
                    return (T)child;
                }

                var result = FindFirstElementInVisualTree<T>(child);

                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        public static bool IsValidEmail(string email)
        {
            return email != null && Regex.IsMatch(email, "^" + MatchEmailPattern + "$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Accepts text that Double.TryParse reads as a number from 0 up to but not including 100.
        /// For example "99.5" passes, while "100", "-1", null and empty strings fail.
        /// </summary>
        public static bool IsValidPercentage(string percent)
        {
            if (string.IsNullOrEmpty(percent))
            {
                return false;
            }
            double percentage = 0;
            if (Double.TryParse(percent, out percentage))
            {
                if (percentage >= 0 && percentage < 100)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Folders always pass; files pass when their lower-cased name ends in txt or epub. Null
        /// metadata or an empty Path fails.
        /// </summary>
        public static bool IsSupportedMetaData(DropNet.Models.MetaData metadata)
        {
            if (metadata != null && !string.IsNullOrEmpty(metadata.Path))
            {
                if (metadata.Is_Dir)
                {
                    return true;
                }
                string filename = metadata.Name;
                filename = filename.ToLower();
                if (filename.EndsWith("txt") || filename.EndsWith("epub"))
                {
                    // allow
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Walks forward from node and returns the first entry whose file is found. Entries found
        /// by neither check are passed to SettingHelper.RemoveFromRecentList and skipped. Returns
        /// null when the walk runs off the end.
        /// </summary>
        public static LinkedListNode<string> FindFirstValidNode(LinkedListNode<string> node)
        {
            while (node != null)
            {
                string value = node.Value;
                // check file on storage
                if (FileHelper.FileExistsReal(value))
                {
                    return node;
                }
                else if (FileHelper.FileExists(value))
                {
                    // Only FileExists matched, so the stored value is replaced with the path from
                    // GetTxtRealFilePath before the node is returned.
                    node.Value = FileHelper.GetTxtRealFilePath(value);
                    return node;
                }
                else
                {
                    // remove
                    SettingHelper.RemoveFromRecentList(value);
                }
                node = node.Next;
            }
            return null;
        }

        public static void ShowDebugInfoWithTime(string step)
        {
        }

        /// <summary>
        /// Flattens line breaks and tabs into single spaces; null or empty input is returned as is.
        /// </summary>
        public static string ReplaceAllSpaceChar(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                // CRLF is replaced first so that a Windows line break becomes one space rather
                // than two.
                text = text.Replace("\r\n", " ");
                text = text.Replace("\r", " ");
                text = text.Replace("\n", " ");
                text = text.Replace("\t", " ");
            }
            return text;
        }

        /// <summary>
        /// Indent of seven spaces written after each line break the Format methods emit.
        /// </summary>
        private static readonly string NEW_LINE_LEADING_SPACES = "       ";
        /// <summary>
        /// Asks the marketplace license information whether the app runs as a trial.
        /// </summary>
        public static bool IsTrial()
        {
            LicenseInformation licenseInformation = new LicenseInformation();
            return licenseInformation.IsTrial();
        }

        /// <summary>
        /// Reflows text after trimming its leading whitespace, handling blank-line runs and single
        /// breaks separately. With autoFormat, a single break and its surrounding spaces is deleted
        /// when FileHelper.isThreePlusBytesChar is true for the first character, otherwise it
        /// becomes one space; each paragraph break becomes one indented line break. Without it,
        /// single breaks become indented breaks and paragraph breaks become indented blank lines.
        /// Example with autoFormat and a false check: "a\r\nb\r\n\r\nc" becomes "a b" plus the
        /// marker plus "c", then "a b\r\n       c".
        /// </summary>
        public static string FormatTextWithTailingSpaces(string text, bool autoFormat)
        {
            if (text != null)
            {
                text = TrimLeadingSpace(text);
                //// \n\r remove the leading & training white space character
                text = System.Text.RegularExpressions.Regex.Replace(text, @"( |　|\u00A0)*(\r\n(( |　|\u00A0)*\r\n)+|\r\r[\r\n]*|\n[\r\n]+)( |　|\u00A0)*" , DEADBEAF);
                if (autoFormat)
                {
                    // text[0] is read only after the length check, since trimming all-whitespace
                    // input leaves an empty string.
                    if (text.Length > 0 && FileHelper.isThreePlusBytesChar(text[0]))
                    {
                        text = System.Text.RegularExpressions.Regex.Replace(text, @"(( |　|\u00A0)*(\r|\n)+( |　|\u00A0)*)", "");

                    }
                    else
                    {
                        text = System.Text.RegularExpressions.Regex.Replace(text, @"(( |　|\u00A0)*(\r|\n)+( |　|\u00A0)*)", " ");
                    }
                }
                else
                {
                    text = System.Text.RegularExpressions.Regex.Replace(text, @"(( |　|\u00A0)*(\r|\n)+( |　|\u00A0)*)", "\r\n" + NEW_LINE_LEADING_SPACES);
                }
                if (autoFormat)
                {
                    text = System.Text.RegularExpressions.Regex.Replace(text, DEADBEAF, "\r\n" + NEW_LINE_LEADING_SPACES);
                }
                else
                {
                    text = System.Text.RegularExpressions.Regex.Replace(text, DEADBEAF, "\r\n\r\n" + NEW_LINE_LEADING_SPACES);
                }
            }
            return text;
        }

        /// <summary>
        /// Runs the same pipeline as FormatTextWithTailingSpaces, except that trailing rather than
        /// leading whitespace is trimmed. The isThreePlusBytesChar check also looks at the last
        /// character instead of the first.
        /// </summary>
        public static string FormatTextWithLeadingSpaces(string text, bool autoFormat)
        {
            if (text != null)
            {
                text = TrimTailingSpaces(text);
                //// \n\r remove the leading & training white space character
                text = System.Text.RegularExpressions.Regex.Replace(text, @"( |　|\u00A0)*(\r\n(( |　|\u00A0)*\r\n)+|\r\r[\r\n]*|\n[\r\n]+)( |　|\u00A0)*", DEADBEAF);
                if (autoFormat)
                {
                    if (text.Length > 0 && FileHelper.isThreePlusBytesChar(text[text.Length - 1]))
                    {
                        text = System.Text.RegularExpressions.Regex.Replace(text, @"(( |　|\u00A0)*(\r|\n)+( |　|\u00A0)*)", "");

                    }
                    else
                    {
                        text = System.Text.RegularExpressions.Regex.Replace(text, @"(( |　|\u00A0)*(\r|\n)+( |　|\u00A0)*)", " ");
                    }

                    
                }
                else
                {
                    text = System.Text.RegularExpressions.Regex.Replace(text, @"(( |　|\u00A0)*(\r|\n)+( |　|\u00A0)*)", "\r\n" + NEW_LINE_LEADING_SPACES);
                }
                if (autoFormat)
                {
                    text = System.Text.RegularExpressions.Regex.Replace(text, DEADBEAF, "\r\n" + NEW_LINE_LEADING_SPACES);
                }
                else
                {
                    text = System.Text.RegularExpressions.Regex.Replace(text, DEADBEAF, "\r\n\r\n" + NEW_LINE_LEADING_SPACES);
                }
            }
            return text;
        }

        /// <summary>
        /// Removes all trailing whitespace, including line breaks; null is returned as null.
        /// </summary>
        public static string TrimTailingSpaces(string text)
        {
            if (text != null)
            {
                text = System.Text.RegularExpressions.Regex.Replace(text, @"[\r\n\s\t]+$", "");
            }
            return text;
        }

        /// <summary>
        /// Removes all leading whitespace and line breaks; null in gives null out.
        /// </summary>
        public static string TrimLeadingSpace(string text)
        {
            string result = null;
            if(text != null)
            {
                result = System.Text.RegularExpressions.Regex.Replace(text, @"^[\r\n\s\t]+", "");
            }
            return result;
        }

        /// <summary>
        /// Unlike FindParent, tests the start object itself first, then walks up to a
        /// PhoneApplicationPage or the root. Returns null when no page is found.
        /// </summary>
        public static PhoneApplicationPage GetPageFromVisualTree(DependencyObject startObject)
        {
            DependencyObject obj = startObject;
            while (obj != null)
            {
                if (typeof(PhoneApplicationPage).IsInstanceOfType(obj))
                {
                    break;
                }
                else
                {
                    obj = VisualTreeHelper.GetParent(obj);
                }
            }
            return obj as PhoneApplicationPage;
        }

        /// <summary>
        /// Sets a fill-stretched ImageBrush as the background of a Control or Panel; other element
        /// types and null are left untouched.
        /// </summary>
        public static void ReadBackground(FrameworkElement _frameworkElement, string _defaultImagePath)
        {
            if (_frameworkElement != null)
            {
                ImageBrush backgrougndBrush = new ImageBrush();
                // With a customized background chosen, the stored image is used if present. If
                // that file is absent, the method returns without changing the background, and the
                // default image is not applied.
                if (SettingHelper.GetBackgroundType() == BackgroundTypeEnum.customized_background)
                {
                    using (IsolatedStorageFile isoFile =
                        IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (isoFile.FileExists(BACKGROUND_FILE_NAME))
                        {
                            IsolatedStorageFileStream _fileStream = isoFile.OpenFile(
                                TxtReaderUtilities.BACKGROUND_FILE_NAME,
                                System.IO.FileMode.Open,
                                System.IO.FileAccess.Read);
                            BitmapImage bitmapImage = new BitmapImage();
                            bitmapImage.SetSource(_fileStream);
                            backgrougndBrush.ImageSource = bitmapImage;
                            backgrougndBrush.Stretch = Stretch.UniformToFill;

                            if (_frameworkElement is Control)
                            {
                                (_frameworkElement as Control).Background = backgrougndBrush;
                            }
                            else if (_frameworkElement is Panel)
                            {
                                (_frameworkElement as Panel).Background = backgrougndBrush;
                            }
                            _fileStream.Close();
                        }
                    }
                    return;
                }

                // The default path is resolved as a URI relative to the application.
                backgrougndBrush.ImageSource = new BitmapImage(new Uri(_defaultImagePath, UriKind.Relative));
                backgrougndBrush.Stretch = Stretch.UniformToFill;

                if (_frameworkElement is Control)
                {
                    (_frameworkElement as Control).Background = backgrougndBrush;
                }
                else if (_frameworkElement is Panel)
                {
                    (_frameworkElement as Panel).Background = backgrougndBrush;
                }

            }

        }

        /// <summary>
        /// Backslashes become slashes so Path treats either as a separator, then one extension is
        /// stripped. A name still ending in .epub loses that too. Example: "books\Novel.epub.txt"
        /// gives "Novel.epub", then "Novel". A null path yields null.
        /// </summary>
        public static string GetBookTitle(string path)
        {
            string title = Path.GetFileNameWithoutExtension(path?.Replace('\\', '/'));
            if (title != null && title.EndsWith(".epub", StringComparison.OrdinalIgnoreCase))
            {
                title = Path.GetFileNameWithoutExtension(title);
            }
            return title;
        }

        /// <summary>
        /// Prefers a Title that is not blank, else derives one from Path; a null bookInfo gives
        /// null.
        /// </summary>
        public static string GetBookTitle(BookInfo bookInfo)
        {
            string title = null;
            if (bookInfo != null)
            {
                if (!string.IsNullOrWhiteSpace(bookInfo.Title))
                {
                    title = bookInfo.Title;
                }
                else
                {
                    title = GetBookTitle(bookInfo.Path);
                }
            }
            return title;
        }

        /// <summary>
        /// Takes "RRGGBB" or "AARRGGBB", with or without '#'; alpha defaults to 255 for six digits.
        /// Example: "#80FF0000" gives alpha 128, red 255, green 0 and blue 0. Strings that are too
        /// short or hold non-hex digits make Substring or byte.Parse throw.
        /// </summary>
        public static Color HexColor(string hex)
        {
            hex = hex.Replace("#", "");
            byte a = 255;
            byte r = 255;
            byte g = 255;
            byte b = 255;

            int start = 0;

            //handle ARGB strings (8 characters long) 
            if (hex.Length == 8)
            {
                a = byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
                start = 2;
            }

            //convert RGB characters to bytes
            r = byte.Parse(hex.Substring(start, 2), System.Globalization.NumberStyles.HexNumber);
            g = byte.Parse(hex.Substring(start + 2, 2), System.Globalization.NumberStyles.HexNumber);
            b = byte.Parse(hex.Substring(start + 4, 2), System.Globalization.NumberStyles.HexNumber);

            return Color.FromArgb(a, r, g, b);
        }

        /// <summary>
        /// Fetches the remote configuration at most once per two hours.
        /// </summary>
        public static void DownloadAppConfiguration()
        {
            object dateTimeObj = SettingHelper.GetSetting(SettingHelper.SETTING_LAST_APP_CONFIG_DOWNLOAD_DATETIME);
            // With no stored time the default DateTime lies far in the past, so the first call
            // always downloads.
            DateTime lastDownloadDateTime = new DateTime();
            if(dateTimeObj !=null){
                lastDownloadDateTime = (DateTime)dateTimeObj;
            }

            DateTime now = DateTime.Now;
            if (now.Subtract(lastDownloadDateTime) > new TimeSpan(2, 0, 0))
            {
                // The callback stamps the download time before parsing, so a failed or empty
                // download still starts a new two-hour wait.
                WebClient webClient = new WebClient(delegate(byte[] bytes, string url)
                {
                    SettingHelper.SaveSetting(SettingHelper.SETTING_LAST_APP_CONFIG_DOWNLOAD_DATETIME, DateTime.Now);
                    // Malformed XML and other errors while parsing are swallowed, leaving the
                    // saved configuration unchanged.
                    try
                    {
                        if (bytes != null && bytes.Length > 0)
                        {
                            using (Stream stream = new MemoryStream(bytes))
                            {
                                XmlSerializer serializer = new XmlSerializer(typeof(AppConfiguration));
                                AppConfiguration appConfiguration = (AppConfiguration)serializer.Deserialize(stream);
                                if (appConfiguration != null)
                                {
                                    // The configuration is stored only when it has an ad
                                    // configuration with a non-blank ApplicationId and a non-null
                                    // AdUnits list; otherwise the previous one stays.
                                    if (appConfiguration.AdConfiguration != null 
                                        && !string.IsNullOrWhiteSpace(appConfiguration.AdConfiguration.ApplicationId)
                                        && appConfiguration.AdConfiguration.AdUnits != null)
                                    {
                                        SettingHelper.SetAppConfiguration(appConfiguration);
                                    }
                                }
                                
                            }

                        }
                    }
                    catch {
                    }
                });

                // The current ticks in the query make each request URL distinct.
                webClient.Get(String.Format("http://config.example/shared/readu/ReaduAppConfiguration.xml?g={0}", DateTime.Now.Ticks));
            }



        }

        /// <summary>
        /// Returns a fixed version string.
        /// </summary>
        public static string GetAppVersion()
        {
            return "2.4";

        }

    }
}
