/*
 * Browses the Project Gutenberg OPDS catalog and downloads the plain-text edition of a chosen
 * book, handing every result to a caller-supplied callback. Parse fetches an Atom feed
 * asynchronously, deserializes it into Feed and keeps it in a static, size-capped cache keyed by
 * URL. filterEntries then trims the feed's entries to those worth showing, and the remaining
 * helpers sort entries into books, next-page links and folders. DownloadTxtFile turns a book
 * entry's ID into a text-file URL and walks through several URL patterns until one returns data.
 * All state is static and shared by every caller, including the cache and the index of the URL
 * pattern being tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using TXTReader.Resources;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace TXTReader.Atom
{
    /// <summary>
    /// Holds only static members, so it is used without creating an instance.
    /// </summary>
    public class GutenbergReader
    {
        /// <summary>
        /// Receives the parsed feed, or null when the request or deserialization fails.
        /// </summary>
        public delegate void ProcessFeed(Feed feed);
        /// <summary>
        /// Receives the downloaded file bytes, or null once every URL pattern has failed.
        /// </summary>
        public delegate void ProcessFileBinary(byte[] bytes);

        /// <summary>
        /// Catalog root; isHomeEntry also compares entry IDs against this exact string to hide
        /// links back to the root.
        /// </summary>
        public static string GUTENBUERG_HOME_PATH = "http://m.gutenberg.org/ebooks/?format=opds";
        /// <summary>
        /// Serializes the setup of each download request; it does not cover the asynchronous
        /// response callback.
        /// </summary>
        private static object downloadLock = new object();

        private static string[] gutenbergTxtPathFormat = new string[] { "http://www.gutenberg.org/cache/epub/{0}/pg{0}.txt", "http://www.gutenberg.org/files/{0}/{0}-0.txt", "http://www.gutenberg.org/files/{0}/{0}.txt" };
        /// <summary>
        /// Index into gutenbergTxtPathFormat for the next attempt; it is shared by all downloads
        /// and is reset to 0 on success or after the last pattern fails.
        /// </summary>
        private static int currentTxtPathFormatIndex = 0;

        /// <summary>
        /// Book and catalog IDs start with this prefix; DownloadTxtFile cuts it off to get the book
        /// number.
        /// </summary>
        private static string gutenbergPathPrefix = "http://m.gutenberg.org/ebooks/";
        /// <summary>
        /// Book IDs end with this suffix, which DownloadTxtFile strips and isGutenbergBook checks
        /// for.
        /// </summary>
        private static string gutenbergTxtPathSuffix = ".opds";
        private static string atomNamespace = "http://www.w3.org/2005/Atom";
        private static string gutenbergRootPath = "http://m.gutenberg.org";
        /// <summary>
        /// Search URL whose {0} is filled with the keywords, sorted by download count.
        /// </summary>
        private static string gutenbergTitleSearchPathFormat = "http://m.gutenberg.org/ebooks/search.opds/?default_prefix=titles&sort_order=downloads&query={0}";

        /// <summary>
        /// Parsed feeds keyed by the exact URL passed to Parse.
        /// </summary>
        private static Dictionary<string, Feed> cachedFeeds = new Dictionary<string, Feed>();
        /// <summary>
        /// Once this many URLs are cached, new URLs are no longer added and nothing is evicted,
        /// though cached URLs still get refreshed.
        /// </summary>
        private static int cacheSizeLimit = 100;

        /// <summary>
        /// Private so the class is never instantiated.
        /// </summary>
        private GutenbergReader() { }

        /// <summary>
        /// A cache hit calls processFeed at once on the caller's thread. Otherwise processFeed runs
        /// later from the response callback, so it must not assume it is on the caller's thread.
        /// </summary>
        public static void Parse(string path, ProcessFeed processFeed, bool useCache)
        {
            try
            {
                // With useCache false the feed is always fetched again, but the fresh result is
                // still written into the cache below.
                if (useCache && cachedFeeds.ContainsKey(path))
                {
                    processFeed.Invoke(cachedFeeds[path]);
                }
                else
                {
                    // new Uri with UriKind.Absolute throws on a relative or malformed path; the
                    // outer catch turns that into a null callback.
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(path, UriKind.Absolute));
                    req.AllowAutoRedirect = true;
                    req.BeginGetResponse(new AsyncCallback((r) =>
                    {
                        try
                        {
                            // The request was passed as the async state so the callback can finish
                            // it here.
                            var request = (HttpWebRequest)r.AsyncState;
                            var response = (HttpWebResponse)request.EndGetResponse(r);
                            using (Stream strm = response.GetResponseStream())
                            {
                                // Deserializes with the Atom namespace as the default, so the
                                // feed's XML must use that namespace to map onto Feed.
                                XmlSerializer ser = new XmlSerializer(typeof(Feed), atomNamespace);
                                Feed feed = (Feed)ser.Deserialize(strm);
                                if (feed != null)
                                {
                                    // An existing key is refreshed even when the cache is full; a
                                    // new key is only stored while there is room.
                                    if (cachedFeeds.ContainsKey(path))
                                    {
                                        cachedFeeds[path] = feed;
                                    }
                                    else
                                    {
                                        if (cachedFeeds.Count < cacheSizeLimit)
                                        {
                                            cachedFeeds[path] = feed;
                                        }
                                    }
                                }

                                // Runs for a null feed too, so the caller receives null without a
                                // separate error path.
                                processFeed.Invoke(feed);
                            }
                        }
                        catch
                        {
                            // Network, HTTP or XML errors all end up here and report null.
                            processFeed.Invoke(null);
                        }
                    }), req);
                }
            }
            catch
            {
                processFeed.Invoke(null);
            }
        }

        public static void DownloadTxtFile(Entry entry, ProcessFileBinary processFileBinary)
        {
            lock (downloadLock)
            {
                byte[] result = null;

                try
                {
                    if (entry != null && !String.IsNullOrEmpty(entry.ID))
                    {
                        var id = entry.ID.Substring(entry.ID.IndexOf(gutenbergPathPrefix) + gutenbergPathPrefix.Length);
                        // If the ID lacks ".opds", LastIndexOf returns -1 and Substring throws,
                        // which the outer catch reports as null.
                        id = id.Substring(0, id.LastIndexOf(gutenbergTxtPathSuffix));

                        // Puts the shared index back to the first pattern if it is outside the
                        // array.
                        if (currentTxtPathFormatIndex < 0 || currentTxtPathFormatIndex >= gutenbergTxtPathFormat.Length)
                        {
                            currentTxtPathFormatIndex = 0;
                        }

                        var fileUri = String.Format(gutenbergTxtPathFormat[currentTxtPathFormatIndex], id);

                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(fileUri, UriKind.Absolute));
                        // Buffering makes the response stream hold the whole body, so its Length
                        // can be read below.
                        req.AllowReadStreamBuffering = true;
                        req.AllowAutoRedirect = true;
                        req.BeginGetResponse(new AsyncCallback((r) =>
                        {
                            try
                            {
                                var request = (HttpWebRequest)r.AsyncState;
                                var response = (HttpWebResponse)request.EndGetResponse(r);
                                using (Stream responseData = response.GetResponseStream())
                                {
                                    var reader = new StreamReader(responseData);

                                    // A zero length counts as failure and moves on to the next
                                    // pattern, just like an exception.
                                    long numBytesToRead = reader.BaseStream.Length;

                                    if (numBytesToRead > 0)
                                    {
                                        // Success resets the shared index so the next book starts
                                        // with the first pattern again.
                                        currentTxtPathFormatIndex = 0;

                                        result = new byte[numBytesToRead];
                                        // The whole body is read in one call, with the length cast
                                        // to int.
                                        reader.BaseStream.Read(result, 0, (int)numBytesToRead);

                                        processFileBinary.Invoke(result);
                                    }
                                    else
                                    {
                                        // Retries by calling DownloadTxtFile again with the index
                                        // moved forward, so at most three requests are made per
                                        // book, one per pattern.
                                        if (currentTxtPathFormatIndex < gutenbergTxtPathFormat.Length - 1)
                                        {
                                            currentTxtPathFormatIndex++;
                                            GutenbergReader.DownloadTxtFile(entry, processFileBinary);
                                        }
                                        else
                                        {
                                            // All patterns returned empty bodies, so the index is
                                            // reset and null is reported.
                                            currentTxtPathFormatIndex = 0;

                                            processFileBinary.Invoke(null);
                                        }
                                    }

                                }
                            }
                            catch
                            {
                                // Same fallback as for an empty body: try the next pattern, or
                                // report null after the last one.
                                if (currentTxtPathFormatIndex < gutenbergTxtPathFormat.Length - 1)
                                {
                                    currentTxtPathFormatIndex++;
                                    GutenbergReader.DownloadTxtFile(entry, processFileBinary);
                                }
                                else
                                {
                                    currentTxtPathFormatIndex = 0;

                                    processFileBinary.Invoke(null);
                                }
                            }
                        }), req);
                    }
                }
                catch
                {
                    // Catches errors while building the request, such as a bad ID or URI.
                    processFileBinary.Invoke(null);
                }
            }
        }

        /// <summary>
        /// True when path begins with the mobile ebooks prefix; null or empty gives false.
        /// </summary>
        public static bool isGutenbergPath(string path)
        {
            if (!String.IsNullOrEmpty(path))
            {
                if (path.StartsWith(gutenbergPathPrefix))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A Gutenberg path ending in ".opds" is taken to be a single book, e.g.
        /// ".../ebooks/1342.opds" is true and ".../ebooks/?format=opds" is false.
        /// </summary>
        public static bool isGutenbergBook(string path)
        {
            if (GutenbergReader.isGutenbergPath(path))
            {
                if (path.EndsWith(gutenbergTxtPathSuffix))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks in order: a next-page marker gets the next icon, a book gets the book icon,
        /// otherwise the first "image/" link holding a comma is decoded as a data URI. Anything
        /// else, or any error while decoding, falls back to the folder icon.
        /// </summary>
        public static BitmapImage getImageFromEntry(Entry entry)
        {
            try
            {
                if (entry != null)
                {
                    if (GutenbergReader.isNextPageEntry(entry))
                    {
                        return new BitmapImage(new Uri("/Images/icon.next.128.png", UriKind.Relative));
                    }
                    else if (GutenbergReader.isGutenbergBook(entry.ID))
                    {
                        return new BitmapImage(new Uri("/Images/icon.book.128.png", UriKind.Relative));
                    }
                    else if (entry.Links != null && entry.Links.Length > 0)
                    {
                        foreach (var link in entry.Links)
                        {
                            if (!String.IsNullOrEmpty(link.Type) && link.Type.StartsWith("image/") &&
                                !String.IsNullOrEmpty(link.Href) && link.Href.IndexOf(",") >= 0)
                            {
                                // Takes the base64 text after the comma of a data URI such as
                                // "data:image/png;base64,...".
                                var encodedImage = link.Href.Substring(link.Href.IndexOf(",") + 1);
                                byte[] imgBinary = Convert.FromBase64String(encodedImage);
                                MemoryStream memStream = new MemoryStream(imgBinary);
                                memStream.Write(imgBinary, 0, imgBinary.Length);
                                memStream.Position = 0;
                                var image = new BitmapImage();
                                image.SetSource(memStream);
                                memStream.Close();
                                return image;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return new BitmapImage(new Uri("/Images/icon.folder.128.png", UriKind.Relative));
        }

        public static String getNextPagePath(Feed feed)
        {
            String nextPagePath = null;

            if (feed != null && feed.Links != null && feed.Links.Length > 0)
            {
                foreach (var link in feed.Links)
                {
                    if (!String.IsNullOrEmpty(link.Rel) && link.Rel.ToLower().Equals("next") &&
                        !String.IsNullOrEmpty(link.Href))
                    {
                        if (link.Href.StartsWith(gutenbergRootPath))
                        {
                            nextPagePath = link.Href;
                        }
                        else
                        {
                            nextPagePath = gutenbergRootPath + link.Href;
                        }

                        break;
                    }
                }
            }

            return nextPagePath;
        }

        /// <summary>
        /// Finds the next link the same way as getNextPagePath and wraps it in a new Entry, so
        /// paging can be shown in the list like any other entry.
        /// </summary>
        public static Entry getNextPageEntry(Feed feed)
        {
            if (feed != null && feed.Links != null && feed.Links.Length > 0)
            {
                foreach (var link in feed.Links)
                {
                    if (!String.IsNullOrEmpty(link.Rel) && link.Rel.ToLower().Equals("next") &&
                        !String.IsNullOrEmpty(link.Href))
                    {
                        String nextPageUri = null;

                        if (link.Href.StartsWith(gutenbergRootPath))
                        {
                            nextPageUri = link.Href;
                        }
                        else
                        {
                            nextPageUri = gutenbergRootPath + link.Href;
                        }

                        Entry entry = new Entry();
                        entry.ID = nextPageUri;
                        // The localized title is the marker that isNextPageEntry later tests for.
                        entry.Title = gutenbergNextPageTitle;
                        return entry;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Keywords go into the query unchanged; null becomes an empty query.
        /// </summary>
        public static String getTitlesSearchPath(String keywords)
        {
            if (keywords == null)
            {
                keywords = "";
            }

            return String.Format(gutenbergTitleSearchPathFormat, keywords);
        }

        /// <summary>
        /// Returns null for a null array. Otherwise it keeps only non-null Gutenberg entries that
        /// are not audio books, language lists or the catalog root.
        /// </summary>
        public static ObservableCollection<Entry> filterEntries(Entry[] entries)
        {
            ObservableCollection<Entry> result = null;

            if (entries != null)
            {
                result = new ObservableCollection<Entry>();

                foreach (var entry in entries)
                {
                    if (entry != null && !isAudioBookEntry(entry) && !isLanguageEntry(entry)
                        && !isHomeEntry(entry))
                    {
                        if (GutenbergReader.isGutenbergPath(entry.ID))
                        {
                            if (entry.Title != null)
                            {
                                // Strips carriage returns, newlines, tabs and form feeds from the
                                // title, which changes the Entry object passed in.
                                entry.Title = Regex.Replace(entry.Title, @"(\r)|(\n)|(\t)|(\f)", "", RegexOptions.IgnoreCase);
                            }

                            result.Add(entry);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Image link data that marks an audio-book entry; isAudioBookEntry compares it whole,
        /// character for character.
        /// </summary>
        private static String gutenbergAudioBookImage = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAABYAAAAWCAYAAADEtGw7AAAABGdBTUEAAK/INwWK6QAAAAZiS0dEAP8A/wD/oL2nkwAAAAlwSFlzAAAASAAAAEgARslrPgAABNtJREFUeNq1lUtsXFcZx3/n3HMfc+dhz9gZ221tx00ndjMpad00pkJASUBJhITaRm0WrYooRQJVapUNRSKqWFRiw2vRIIEEEhISDwkFdQGqgkhoQlqJGpOkSWgaT1rnMZ5x/Zj33Ln3nsPCuCBV1Gz6rc7R9z+/xf97HGGM4eMIValUmJub21xpJcAfB+QkuhvSuVHCRGD0h6TDw8Nw/PjxzaHShYmvYk9/7+kDX365sW3/yyuk7/4syPW8bWNNFbESaQAOHz68kflIKgwfRPrje780bR3bWyR15NBwNjn6hZfwPEcVdqDG7hR23+DUyPQXpe1lNl5tErk9kCpMfv3w7l9u7W94tq0YzjnMTO94ADdXcAZGxkbGHzSelfQ8P/f85CefQrn+JuDkNui/d3BssvirR/aOjSTciLGxPFJKPrVryMUbud9Vya0pO3doKLXtnJLOeC63/aGtUwc/AuwMQu6BRDI//pNvvfD4feWFKyhbopRFJpOkMJ5G4e9ibfWvtuUevC09NWpL5xdKqKP96dH/AbZ8yO2WKj30nQPPPPPIyIDHe+9eQwgBgO8nGMr5+InMaLh4I1bSftW3M0/nErdfEkLmbelu/y+wXAe6Q9C/C+nlvrLnyWePNNWgWFszlG/d/EBp24qU75BI+gNhuyYd4Z2VQn0+4+ZDIcQ5KeTnJJa34SVkpyWZuzPYfY/tePQbP+y7o2CfvgD9Cc3qSpPLl+fRWmNZFo6j8D07HYddyzJiRQhpp5zcsEBeAVlUSNfCHXjY3bLt06nxXTMDEzt3Tt6zM5UfHeO1y5DPQdqDQmEH0/dNMTt7lomJCUDgKhxjtFCoQCAajvIHLWEvAZMKHT/4mW//+rdbRiekBWgNrgVvlyHfD5YEAfR6MdlsnkqlCrDutw43xk4DoUDYCLqApUA79477XI+gp0EIMAay6fWzEBAZaDRbzM//x2etNUHQ7AohNEJYgK9N3DbGpIGeIu7dLCarcSscko3e+kLSsSbhWsD6vRWCNoarV0uk0ymMgTCMaTfXVqW041jolDHG70aNsjbhbcAtCZSunDu31Cd79JpdgnqHVrVO1AkI2wG9ZpflhqbRanL+/GlmZmbQWtNstenWl8u2lzIh4e2GeKkevF8zxhQN+k2FIPzj73938qnC/ifeuFhDhzFBq0vmjgEkhjjSvOelcdM+948VcV2HKIqpLq3Sbi6/428Zohd39ke695tadzHt231TWsenFCbm0t9e/f6Pvvlofq0Rx1pHba2jtpW9666BwhN7PJ2Uf1/OUhy9E9m7BkAQBMyX3tWh7vzDGhlNRTos1oOlI7Wgus9T6ZO9uL2swEDcnVucP3Pg33UxgIlW5vxbN08/b2UffuH9C/f0feLobky1tO55s8Obs7PLOPKt2JYP9eLODxZq53u+nT0UxsHR8uLcxkibjZbRH1QM2nQXvxuXf7qvXjv2+uVrq6YbOdTrLZZXa7xx9i9nMLoSRK0TK91b/1zrVvaFuvezhdKfry9ee/3/2cd6lvalfX/6+ddefKu01i6XVzlx4kS7urhwjKAbBfOXgqWLpwjizul65Z3Xrl/4A8ZolJQS13U3o3eiVvWlk6/8+MzCxe3PlUpXX3Ec+xQAjRoohazcaDWrFRzHxrZtxMf1mf4LoBYNvnh+5S0AAAAZdEVYdFNvZnR3YXJlAEFkb2JlIEltYWdlUmVhZHlxyWU8AAAAAElFTkSuQmCC";
        /// <summary>
        /// Read once when the class is first used, so a change of language later on does not update
        /// it.
        /// </summary>
        private static String gutenbergNextPageTitle = AppResources.Other_NextPage;

        /// <summary>
        /// True when any link is typed image/png, ignoring case, and its href equals
        /// gutenbergAudioBookImage exactly.
        /// </summary>
        private static bool isAudioBookEntry(Entry entry)
        {
            if (entry != null)
            {
                if (entry.Links != null)
                {
                    foreach (var link in entry.Links)
                    {
                        if (link != null && !String.IsNullOrEmpty(link.Type) && link.Type.ToLower().Equals("image/png") &&
                            link.Href.Equals(gutenbergAudioBookImage))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Language listing entries are recognized by the "default_prefix=languages" query inside
        /// their ID.
        /// </summary>
        private static bool isLanguageEntry(Entry entry)
        {
            if (entry != null && entry.ID != null &&
                entry.ID.Contains("default_prefix=languages"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches only an ID that is character-for-character equal to GUTENBUERG_HOME_PATH.
        /// </summary>
        private static bool isHomeEntry(Entry entry)
        {
            if (entry != null && entry.ID != null &&
                entry.ID.Equals(GUTENBUERG_HOME_PATH))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Recognizes the catalog's sort options by four fixed English titles, compared with the
        /// current culture and ignoring case.
        /// </summary>
        public static bool isSortEntry(Entry entry)
        {
            if (entry != null && entry.Title != null)
            {
                if (entry.Title.Equals("Sort Alphabetically", StringComparison.CurrentCultureIgnoreCase) ||
                    entry.Title.Equals("Sort by Quantity", StringComparison.CurrentCultureIgnoreCase) ||
                    entry.Title.Equals("Sort by Release Date", StringComparison.CurrentCultureIgnoreCase) ||
                    entry.Title.Equals("Sort by Popularity", StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches entries built by getNextPageEntry, and any feed entry that happens to carry the
        /// same title.
        /// </summary>
        public static bool isNextPageEntry(Entry entry)
        {
            if (entry != null && entry.Title != null && entry.Title.Equals(gutenbergNextPageTitle, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }
    }
}
