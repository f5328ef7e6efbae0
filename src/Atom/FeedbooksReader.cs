using System;
using System.Net;
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using TXTReader.Resources;

namespace TXTReader.Atom
{
    /// <summary>
    /// OPDS Reader chuyên dành cho feedbooks
    /// </summary>
    public class FeedbooksReader
    {
        /// <summary>
        /// Root free-books catalog feed. It is public and not readonly, so other code can change
        /// it.
        /// </summary>
        public static string FEEDBOOKS_CATALOG_ATOM = "http://www.feedbooks.com/site/free_books.atom";

        /// <summary>
        /// List các feeds đã được parse, tránh việc parse nhiều lần 
        /// </summary>
        private static Dictionary<string, Feed> cachedFeeds = new Dictionary<string, Feed>();

        /// <summary>
        /// Kích thước bộ nhớ cache
        /// </summary>
        private static int cacheSizeLimit = 100;

        /// <summary>
        /// Namespace dùng trong khi đọc ATOM
        /// </summary>
        private static string atomNamespace = "http://www.w3.org/2005/Atom";

        /// <summary>
        /// Feedbooks Prefix 1
        /// </summary>
        private static string feedbooksPrefix1 = "http://www.feedbooks.com";

        /// <summary>
        /// Feedbooks Prefix 2
        /// </summary>
        private static string feedbooksPrefix2 = "https://www.feedbooks.com";

        /// <summary>
        /// Link Type dùng với ATOM
        /// </summary>
        private static string feedbooksLinkAtomType = "application/atom+xml";

        /// <summary>
        /// Link Type dùng với file EPUB
        /// </summary>
        private static string feedbooksLinkEpubType = "application/epub+zip";

        /// <summary>
        /// Tên dùng cho nút Next Page
        /// </summary>
        private static string feedbooksNextPageTitle = AppResources.Other_NextPage;

        /// <summary>
        /// Link phục vụ cho việc tìm kiếm sách
        /// </summary>
        private static string feedbooksSearchPathFormat = "http://www.feedbooks.com/books/search.atom?query={0}";

        /// <summary>
        /// Only static members; the private constructor keeps the class from being instantiated.
        /// </summary>
        private FeedbooksReader()
        {
        }

        /// <summary>
        /// Đọc dữ liệu từ 1 feed
        /// </summary>
        /// <param name="path"></param>
        /// <param name="processFeed"></param>
        /// <param name="useCache"></param>
        public static void Parse(string path, ProcessFeed processFeed, bool useCache)
        {
            // Without credentials, the request goes out with Credentials left unset.
            Parse(path, processFeed, useCache, null, null);
        }

        /// <summary>
        /// Đọc dữ liệu từ 1 feed với username, password
        /// </summary>
        /// <param name="path"></param>
        /// <param name="processFeed"></param>
        /// <param name="useCache"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        public static void Parse(string path, ProcessFeed processFeed, bool useCache, string user, string password)
        {
            // Every path ends in a processFeed call: with the cached feed, with the parsed feed,
            // or with null on failure. It may run synchronously on the caller's thread (cache hit,
            // bad path) or later on the response callback thread, so callers must handle both.
            try
            {
                #region feed has been cached
                // A hit hands back the stored Feed instance without any request. With useCache
                // false the feed is always fetched, and the fresh result still replaces the stored
                // entry.
                if (useCache && cachedFeeds.ContainsKey(path))
                {
                    processFeed(cachedFeeds[path]);
                    return;
                }
                #endregion

                #region parse new feed
                // new Uri with UriKind.Absolute throws for a relative or malformed path; the outer
                // catch turns that into processFeed(null).
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(path, UriKind.Absolute));
                req.AllowAutoRedirect = true;
                // Credentials are attached only when both user and password are non-empty; either
                // one alone is ignored.
                if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
                {
                    req.Credentials = new NetworkCredential(user, password);
                }
                // The request object travels as the async state (last argument) and is read back
                // in the callback.
                req.BeginGetResponse((r) =>
                {
                    try
                    {
                        HttpWebRequest webRequest = (HttpWebRequest)r.AsyncState;
                        // EndGetResponse throws for failed requests, including non-success HTTP
                        // status codes, which ends in processFeed(null).
                        HttpWebResponse resp = (HttpWebResponse)webRequest.EndGetResponse(r);
                        using (Stream resultStream = resp.GetResponseStream())
                        {
                            // The document root must match Feed's mapping in the Atom namespace;
                            // anything else makes Deserialize throw.
                            XmlSerializer serializer = new XmlSerializer(typeof(Feed), atomNamespace);
                            Feed feed = (Feed)serializer.Deserialize(resultStream);
                            if (feed != null)
                            {
                                #region add feed to cached feeds
                                // Existing paths are always refreshed. New paths are added only
                                // while fewer than cacheSizeLimit (100) feeds are held. Nothing is
                                // ever evicted, so once 100 are stored, later new paths are never
                                // cached.
                                if (cachedFeeds.ContainsKey(path))
                                {
                                    cachedFeeds[path] = feed;
                                }
                                else if (cachedFeeds.Count < cacheSizeLimit)
                                {
                                    cachedFeeds[path] = feed;
                                }
                                #endregion
                            }
                            // Called with whatever Deserialize returned, even null.
                            processFeed(feed);
                        }
                    }
                    catch
                    {
                        // An exception thrown by processFeed itself also lands here, so the
                        // callback can run a second time with null.
                        processFeed(null);
                    }
                }, req);
                #endregion
            }
            catch
            {
                processFeed(null);
            }
        }

        /// <summary>
        /// Process method được chạy sau khi đọc xong 1 Feed
        /// </summary>
        /// <param name="feed"></param>
        public delegate void ProcessFeed(Feed feed);

        /// <summary>
        /// Hàm chuyển từ mảng => Entry có thể sử dụng cách hàm foreach bình thường
        /// </summary>
        /// <param name="entries"></param>
        /// <returns></returns>
        public static ObservableCollection<Entry> filterEntries(Entry[] entries)
        {
            // Null input gives null, not an empty collection; null items are dropped and order is
            // kept.
            ObservableCollection<Entry> newEntries = null;
            if (entries != null)
            {
                newEntries = new ObservableCollection<Entry>();
                foreach (Entry entry in entries)
                {
                    if (entry != null)
                    {
                        newEntries.Add(entry);
                    }
                }
            }
            return newEntries;
        }

        /// <summary>
        /// Kiểm tra xem có phải path liên quan đến Feedbooks hay không
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public static bool isFeedbooksPath(Entry entry)
        {
            if (entry != null &&
                !string.IsNullOrEmpty(entry.ID))
            {
                // The ID is lowercased before matching, so the check is case-insensitive and
                // accepts both http and https. Only the ID is tested, not the links.
                if (entry.ID.ToLower().StartsWith(feedbooksPrefix1) ||
                    entry.ID.ToLower().StartsWith(feedbooksPrefix2))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Kiểm tra xem có phải thư mục ATOM của Feedbooks hay không
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public static bool isFeedbooksFolder(Entry entry)
        {
            if (isFeedbooksPath(entry))
            {
                // Only the path part is tested, so a query string does not matter:
                // ".../top.atom?lang=en" counts as a folder.
                Uri uri = new Uri(entry.ID.ToLower());
                if (uri.AbsolutePath.EndsWith(".atom"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Kiểm tra xem có phải cuốn sách không
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public static bool isFeedbooksBook(Entry entry)
        {
            if (isFeedbooksPath(entry) && entry.Links != null)
            {
                foreach (Link link in entry.Links)
                {
                    // Any link typed application/epub+zip makes this a book, even one without an
                    // Href. getFeedbooksBookDownloadPath also needs a non-empty Href, so it can
                    // return null for an entry accepted here.
                    if (!string.IsNullOrEmpty(link.Type) &&
                            link.Type.Equals(feedbooksLinkEpubType, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Lấy về đường dẫn tải cuốn sách
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public static string getFeedbooksBookDownloadPath(Entry entry)
        {
            if (isFeedbooksPath(entry) && entry.Links != null)
            {
                foreach (Link link in entry.Links)
                {
                    if (!string.IsNullOrEmpty(link.Type) &&
                           link.Type.Equals(feedbooksLinkEpubType, StringComparison.CurrentCultureIgnoreCase) &&
                           !string.IsNullOrEmpty(link.Href))
                    {
                        return link.Href;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Lấy về hình ảnh dưới dạng base64 (thay cho thumbnail) nếu có, trả về hình thư mục nếu không có
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public static BitmapImage getImageFromEntry(Entry entry)
        {
            // Any failure here, such as a bad base64 payload or a relative Href, falls back to the
            // folder icon.
            try
            {
                if (entry != null)
                {
                    //next page
                    if (isNextPageEntry(entry))
                    {
                        // The synthetic next-page entry has no Links, so it must be caught before
                        // the link scan.
                        return new BitmapImage(new Uri("/Images/icon.next.128.png", UriKind.Relative));
                    }

                    if (entry.Links != null && entry.Links.Length > 0)
                    {
                        // Links are scanned in order and the first inline image or thumbnail wins,
                        // so an earlier thumbnail beats a later inline image.
                        foreach (Link link in entry.Links)
                        {
                            //image base64
                            if (!string.IsNullOrEmpty(link.Type) && link.Type.StartsWith("image/") &&
                                !string.IsNullOrEmpty(link.Href) && link.Href.IndexOf(",") >= 0)
                            {
                                // Everything after the first comma is taken as base64, as in a
                                // data URI "data:image/png;base64,<payload>".
                                string data = link.Href.Substring(link.Href.IndexOf(",") + 1);
                                byte[] bytes = Convert.FromBase64String(data);
                                MemoryStream ms = new MemoryStream(bytes);
                                ms.Write(bytes, 0, bytes.Length);
                                // Write left the position at the end; rewinding lets SetSource
                                // read from the start.
                                ms.Position = 0;

                                BitmapImage bitmapImage = new BitmapImage();
                                bitmapImage.SetSource(ms);
                                ms.Close();
                                return bitmapImage;
                            }
                            //image thumbnail
                            else if (!string.IsNullOrEmpty(link.Type) && link.Type.StartsWith("image/") &&
                                    !string.IsNullOrEmpty(link.Rel) && link.Rel.Equals("http://opds-spec.org/image/thumbnail") &&
                                    !string.IsNullOrEmpty(link.Href))
                            {
                                // new Uri(string) needs an absolute Href; a relative one throws
                                // and ends in the folder icon.
                                return new BitmapImage() { UriSource = new Uri(link.Href) };
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            //Thư mục Atom
            return new BitmapImage(new Uri("/Images/icon.folder.128.png", UriKind.Relative));
        }

        /// <summary>
        /// Lấy về hình ảnh dưới dạng base64 (thay cho thumbnail) nếu có, trả về hình thư mục nếu không có
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public static BitmapImage getThumbnailImageFromEntry(Entry entry)
        {
            // Same result as getImageFromEntry, including the link order rule.
            return getImageFromEntry(entry);
        }

        /// <summary>
        /// Lấy về hình ảnh (Full) nếu có, trả về null nếu không có
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public static BitmapImage getFullImageFromEntry(Entry entry)
        {
            try
            {
                if (entry != null)
                {
                    //next page
                    if (isNextPageEntry(entry))
                    {
                        return new BitmapImage(new Uri("/Images/icon.next.128.png", UriKind.Relative));
                    }

                    if (entry.Links != null && entry.Links.Length > 0)
                    {
                        foreach (Link link in entry.Links)
                        {
                            //image full
                            if (!string.IsNullOrEmpty(link.Type) && link.Type.StartsWith("image/") &&
                                !string.IsNullOrEmpty(link.Rel) && link.Rel.Equals("http://opds-spec.org/image") &&
                                !string.IsNullOrEmpty(link.Href))
                            {
                                return new BitmapImage() { UriSource = new Uri(link.Href) };
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // Null, not the folder icon, when there is no full image or loading failed; next-page
            // entries still get the arrow icon.
            return null;
        }

        /// <summary>
        /// Lấy về Entry chứa link cho trang tiếp theo
        /// </summary>
        /// <param name="feed"></param>
        /// <returns></returns>
        public static Entry getNextPageEntry(Feed feed)
        {
            if (feed != null && feed.Links != null && feed.Links.Length > 0)
            {
                foreach (Link link in feed.Links)
                {
                    // rel "next" matches case-insensitively; the first such link with an Href
                    // wins.
                    if (!string.IsNullOrEmpty(link.Rel) && link.Rel.ToLower().Equals("next") &&
                        !string.IsNullOrEmpty(link.Href))
                    {
                        // Synthetic entry: ID carries the next page URL, and the localized title
                        // is what isNextPageEntry uses to recognize it.
                        return new Entry()
                        {
                            ID = link.Href,
                            Title = feedbooksNextPageTitle
                        };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Kiểm tra xem entry có phải là nút NextPage không
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public static bool isNextPageEntry(Entry entry)
        {
            // Matched by title alone, so a real entry whose title equals the next-page text is
            // treated as the button too.
            if (entry != null && entry.Title != null && entry.Title.Equals(feedbooksNextPageTitle, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lấy về đường dẫn tìm kiếm
        /// </summary>
        /// <param name="keywords"></param>
        /// <returns></returns>
        public static string getSearchPath(string keywords)
        {
            if (keywords == null)
            {
                // Null is searched as an empty query.
                keywords = "";
            }
            // Keywords are URL-encoded so spaces and characters such as & or # stay inside the
            // query value.
            return string.Format(feedbooksSearchPathFormat, HttpUtility.UrlEncode(keywords));
        }

        /// <summary>
        /// Kiểm tra xem path có sử dụng SSL không
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool isSSLPath(string path)
        {
            // True only for the https Feedbooks prefix (case-insensitive); https URLs on other
            // hosts give false.
            if (!string.IsNullOrEmpty(path) && path.StartsWith(feedbooksPrefix2, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }
    }
}
