/*
 * Manages the reader's files in the application's isolated store. Shelf books live in ROOT, while
 * TEMP holds each EPUB's raw copy, its extracted folder and the plain text generated from it. Each
 * book's BookInfo record is stored through SettingHelper under its "real path": ROOT\name for a
 * .txt file and TEMP\name.txt for a .epub. EPUB import runs in a fixed order: save BookInfo, copy
 * to TEMP, unzip, read container.xml, then the OPF manifest, NCX and spine, write the stripped
 * text, and finally copy the .epub into ROOT. Most methods open and dispose their own store
 * handle, and many report failure through -1 or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;
using TXTReader.Model;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Imaging;
using Salient.SharpZipLib.Zip;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace TXTReader.Reader
{
    public class FileHelper
    {
        /// <summary>
        /// Shelf folder. GetAllFileInfos and AnyBookAvailable list only the files directly in here,
        /// and a .txt book is read from ROOT\name itself.
        /// </summary>
        private static String ROOT_FOLDER_NAME = "ROOT";
        private static String ROOT_FOLDER_PATH = ROOT_FOLDER_NAME + "\\";
        /// <summary>
        /// Working folder for EPUB import: TEMP\name.epub, the extracted folder TEMP\name\ and the
        /// generated TEMP\name.txt.
        /// </summary>
        private static String TEMP_FOLDER_NAME = "TEMP";
        private static String TEMP_FOLDER_PATH = TEMP_FOLDER_NAME + "\\";

        public static int MaxFileNameLength = 150;

        /// <summary>
        /// Pixel width that CreateImageThumnail scales to, and the cutoff IsThumnail uses: an image
        /// 100 px wide or narrower counts as a thumbnail.
        /// </summary>
        private static int THUMNAIL_WIDTH = 100;
        

        /// <summary>
        /// Builds the shelf from the bare file names in ROOT, sorted with the default string
        /// comparer. Each name is mapped to its real path and its saved BookInfo is looked up. When
        /// no record exists, a new BookInfo for that path is attached, so every entry ends up with
        /// one.
        /// </summary>
        public static ObservableCollection<FileInformation> GetAllFileInfos()
        {
            ObservableCollection<FileInformation> fileInfos = null;
            IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
            CheckAndCreateSysFolders();

            string[] files = isolatedStorage.GetFileNames(ROOT_FOLDER_PATH + "*");
            // The store is released straight after listing, because the loop below needs only the
            // names plus SettingHelper.
            isolatedStorage.Dispose();
            Array.Sort(files); 
            if (files != null)
            {
                fileInfos = new ObservableCollection<FileInformation>();
                for (int i = 0; i < files.Length; i++)
                {
                    FileInformation fileinfo = new FileInformation();
                    fileinfo.Name = files[i];
                    // For example, "book.txt" maps to "ROOT\book.txt" and "book.epub" maps to
                    // "TEMP\book.txt", which is the key its BookInfo was saved under.
                    string txtRealFilePath = FileHelper.GetRealFilePath(files[i]);
                    BookInfo bookInfo = FileHelper.GetBookInfo(txtRealFilePath);
                    if (bookInfo == null)
                    {
                        bookInfo = new BookInfo(txtRealFilePath);
                    }
                    fileinfo.BookInfo = bookInfo;          
                    fileInfos.Add(fileinfo);
                }
            }
            return fileInfos;
        }

        /// <summary>
        /// 是否有任何一本书在书架上
        /// </summary>
        /// <returns></returns>
        public static bool AnyBookAvailable()
        {
            IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
            CheckAndCreateSysFolders();

            string[] files = isolatedStorage.GetFileNames(ROOT_FOLDER_PATH + "*");
            isolatedStorage.Dispose();
            // Any file at all in ROOT counts, whatever its extension.
            if (files != null && files.Length > 0)
            {
                return true;
            }
            return false;
        }

       

        /// <summary>
        /// Looks the record up by the full real path first. If that fails, it retries with only the
        /// file name as the key. A hit on that second key is re-saved under the full path with Path
        /// corrected, so the next lookup succeeds on the first try. Returns null for a null or
        /// empty path, or when neither key has a record.
        /// </summary>
        public static BookInfo GetBookInfo(string realFilePath)
        {
            BookInfo book = null;
            if (!String.IsNullOrEmpty(realFilePath))
            {
                book = (BookInfo)SettingHelper.GetSetting(realFilePath);
                if (book == null)
                {
                    // work around for file path is changed cause by url decode failure.
                    book = (BookInfo)SettingHelper.GetSetting(System.IO.Path.GetFileName(realFilePath));
                    if (book != null)
                    {
                        book.Path = realFilePath;
                        SettingHelper.SaveSetting(realFilePath, book);
                    }
                }
            }
            return book;
        }

        /// <summary>
        /// Only IsolatedStorageException is swallowed, so a failed creation is silent to callers.
        /// Other exceptions still propagate.
        /// </summary>
        public static void CreateFolder(string path)
        {
            try
            {
                IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                isolatedStorage.CreateDirectory(path);
                isolatedStorage.Dispose();
            }
            catch (IsolatedStorageException) {
            }
        }

        /// <summary>
        /// Asks the store about ROOT and TEMP and calls CreateFolder for each one it reports
        /// missing. Any IsolatedStorageException raised by the creation is swallowed inside
        /// CreateFolder.
        /// </summary>
        private static void CheckAndCreateSysFolders()
        {
            IsolatedStorageFile isolatedStorage = null;
            try
            {
                isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                if (!isolatedStorage.FileExists(ROOT_FOLDER_NAME))
                {
                    CreateFolder(ROOT_FOLDER_NAME);
                }
                if (!isolatedStorage.FileExists(TEMP_FOLDER_NAME))
                {
                    CreateFolder(TEMP_FOLDER_NAME);
                }
            }
            finally
            {
                if (isolatedStorage != null)
                {
                    isolatedStorage.Dispose();
                }
            }
        }

        /// <summary>
        /// Saves a fresh BookInfo first, with offset 0, percentage 0 and a title taken from the
        /// file name, and only then writes the bytes. If the write returns -1, the record is
        /// overwritten with null so no record is left for an unwritten book. On success the
        /// settings are flushed to storage at once. Returns CreateFile's 1 or -1.
        /// </summary>
        public static int CreateTxtFile(string rootFileName, byte[] content)
        {
            string realFilePath = GetRealFilePath(rootFileName);
            BookInfo bookInfo = new BookInfo(realFilePath);
            bookInfo.CreatedDateTime = DateTime.Now;
            bookInfo.LastReadFileOffset = 0;
            bookInfo.LastReadPercentage = 0;
            bookInfo.Title = TxtReaderUtilities.GetBookTitle(rootFileName);
            SettingHelper.SaveSetting(realFilePath, bookInfo);

            int ret = CreateFile(rootFileName, content);
            if (ret < 0)
            {
                SettingHelper.SaveSetting(realFilePath, null);
            }
            else
            {
                SettingHelper.SaveSettingToStorageNow();
            }
            return ret;
        }

        /// <summary>
        /// Prefixes ROOT\ and delegates to CreateFileReal. Returns its 1 or -1, or -1 if anything
        /// here throws.
        /// </summary>
        public static int CreateFile(string rootFileName, byte[] content)
        {
            IsolatedStorageFile isolatedStorage = null;
            try
            {
                isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                string realFilePath = ROOT_FOLDER_PATH + rootFileName;
                return CreateFileReal(realFilePath, content);
            }
            catch
            {
                return -1;
            }
            finally
            {
                if (isolatedStorage != null)
                {
                    isolatedStorage.Dispose();
                }
            }
        }

        /// <summary>
        /// realFilePath is relative to the store root. Any existing file is deleted and then
        /// recreated, so the old content is fully replaced. Every exception becomes -1, including
        /// the NullReferenceException a null content would raise, and 1 means all bytes were
        /// written.
        /// </summary>
        public static int CreateFileReal(string realFilePath, byte[] content)
        {
            IsolatedStorageFile isolatedStorage = null;
            try
            {
                isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                // Only ROOT and TEMP are ensured, so a path such as TEMP\x.epub works, but deeper
                // parent folders must already exist.
                CheckAndCreateSysFolders();
                if (isolatedStorage.FileExists(realFilePath))
                {
                    isolatedStorage.DeleteFile(realFilePath);
                }

                using (IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(realFilePath, FileMode.Create, isolatedStorage))
                {
                    using (BinaryWriter writer = new BinaryWriter(fileStream))
                    {
                        writer.Write(content, 0, content.Length);
                    }
                }
            }
            catch
            {
                return -1;
            }
            finally
            {
                if (isolatedStorage != null)
                {
                    isolatedStorage.Dispose();
                }
            }
            return 1;
        }

        /// <summary>
        /// Text variant of the ROOT writer. WriteLine appends a line terminator after content, and
        /// StreamWriter's default UTF-8 encoding is used. Returns 1, or -1 on any exception.
        /// </summary>
        public static int CreateFile(string rootFileName, string content)
        {
            try
            {
                IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                CheckAndCreateSysFolders();
                string realFilePath = ROOT_FOLDER_PATH + rootFileName;
                if (isolatedStorage.FileExists(realFilePath))
                {
                    isolatedStorage.DeleteFile(realFilePath);
                }

                IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(realFilePath, FileMode.Create, isolatedStorage);
                StreamWriter writer = new StreamWriter(fileStream);
                writer.WriteLine(content);
                writer.Close();
                writer.Dispose();
                fileStream.Close();
                fileStream.Dispose();
                isolatedStorage.Dispose();
            }
            catch
            {
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// Same as the text writer above but takes a store-relative path. CreateEpubFile uses it
        /// for TEMP\name.txt, so the generated text ends with a newline.
        /// </summary>
        public static int CreateFileReal(string realFilePath, string content)
        {
            try
            {
                IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                CheckAndCreateSysFolders();
                if (isolatedStorage.FileExists(realFilePath))
                {
                    isolatedStorage.DeleteFile(realFilePath);
                }

                IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(realFilePath, FileMode.Create, isolatedStorage);
                StreamWriter writer = new StreamWriter(fileStream);
                writer.WriteLine(content);
                writer.Close();
                writer.Dispose();
                fileStream.Close();
                fileStream.Dispose();
                isolatedStorage.Dispose();
            }
            catch
            {
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// Removes only ROOT\name. The BookInfo setting and any TEMP files for the book stay. A
        /// missing file or an IsolatedStorageException is ignored.
        /// </summary>
        public static void DeleteFile(string rootFileName)
        {
            IsolatedStorageFile isolatedStorage = null;
            try
            {
                isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                string realPath = ROOT_FOLDER_PATH + rootFileName;
                if (isolatedStorage.FileExists(realPath))
                {
                    isolatedStorage.DeleteFile(realPath);
                }
            }
            catch (IsolatedStorageException)
            {
            }
            finally
            {
                if (isolatedStorage != null)
                {
                    isolatedStorage.Dispose();
                }
            }
        }

        /// <summary>
        /// Same as DeleteFile but takes a store-relative path.
        /// </summary>
        public static void DeleteFileReal(string realFileName)
        {
            IsolatedStorageFile isolatedStorage = null;
            try
            {
                isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                if (isolatedStorage.FileExists(realFileName))
                {
                    isolatedStorage.DeleteFile(realFileName);
                }
            }
            catch (IsolatedStorageException)
            {
            }
            finally
            {
                if (isolatedStorage != null)
                {
                    isolatedStorage.Dispose();
                }
            }
        }

        /// <summary>
        /// Recursively removes TEMP\tempFolderName, for example an EPUB's extracted folder.
        /// </summary>
        public static void DeleteTempFolder(string tempFolderName)
        {
            DeleteFolder(TEMP_FOLDER_PATH + tempFolderName);
        }

        /// <summary>
        /// Depth-first: it deletes the files in the folder, recurses into each subfolder, then
        /// removes the folder itself, since a store directory must be emptied first. A folder that
        /// does not exist is left alone. A failure partway stops the walk and may leave some
        /// content behind. Each recursion level opens its own store handle.
        /// </summary>
        private static void DeleteFolder(string folerPath)
        {
            IsolatedStorageFile isolatedStorage = null;
            try
            {
                isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                if (isolatedStorage.DirectoryExists(folerPath))
                {
                    string[] files = isolatedStorage.GetFileNames(folerPath + "\\*");
                    int i;
                    if (files.Length > 0)
                    {
                        for (i = 0; i < files.Length; i++)
                        {
                            isolatedStorage.DeleteFile(folerPath + "\\" + files[i]);
                        }
                    }
                    string[] dirs = isolatedStorage.GetDirectoryNames(folerPath + "\\*");
                    if (dirs.Length > 0)
                    {
                        for (i = 0; i < dirs.Length; i++)
                        {
                            DeleteFolder(folerPath + "\\" + dirs[i]);
                        }
                    }
                    isolatedStorage.DeleteDirectory(folerPath);
                }
            }
            catch (IsolatedStorageException e)
            {
                // The string is discarded, so the exception ends here and the caller sees no
                // error.
                e.ToString();
            }
            finally
            {
                if (isolatedStorage != null)
                {
                    isolatedStorage.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the text after the last '='. For example, "text/plain; charset=gbk" gives "gbk".
        /// It returns null when there is no '=' or when '=' is the last character ("charset="). The
        /// result is neither trimmed nor unquoted: charset="utf-8" gives "utf-8" with its quotes.
        /// </summary>
        public static string GetEncodingFromContentType(string contentType)
        {
            if (!String.IsNullOrEmpty(contentType))
            {
                int index = contentType.LastIndexOf('=');
                if (index >= 0 && contentType.Length - 1 > index)
                {
                    return contentType.Substring(index + 1);
                }
            }
            return null;
        }

        /// <summary>
        /// Existence check for ROOT\rootFileName.
        /// </summary>
        public static bool FileExists(string rootFileName)
        {
            using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                return isolatedStorage.FileExists(ROOT_FOLDER_PATH + rootFileName);
            }
        }

        /// <summary>
        /// Existence check for a store-relative path.
        /// </summary>
        public static bool FileExistsReal(string realFileName)
        {
            using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                return isolatedStorage.FileExists(realFileName);
            }
        }

        /// <summary>
        /// True when the extracted folder TEMP\tempFolderName exists.
        /// </summary>
        public static bool TempFolderExists(string tempFolderName)
        {
            using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                return isolatedStorage.DirectoryExists(TEMP_FOLDER_PATH + tempFolderName);
            }
        }

        /// <summary>
        /// Returns a new store handle that the caller must dispose.
        /// </summary>
        public static IsolatedStorageFile GetUserStoreForApplication()
        {
            return IsolatedStorageFile.GetUserStoreForApplication();
        }

        /// <summary>
        /// Opens ROOT\rootFileName with the given mode. The caller owns the returned stream and
        /// must dispose it.
        /// </summary>
        public static IsolatedStorageFileStream NewIsolatedStorageFileStream(string rootFileName, FileMode filemode)
        {
            return new IsolatedStorageFileStream(ROOT_FOLDER_PATH + rootFileName, filemode, GetUserStoreForApplication());
        }

        public static IsolatedStorageFileStream NewIsolatedStorageFileStreamReal(string realFileName, FileMode filemode)
        {
            return new IsolatedStorageFileStream(realFileName, filemode, GetUserStoreForApplication());
        }

        /// <summary>
        /// Decodes the whole array. A null encoding gives null, while a null array throws at
        /// bytes.Length. Decoding ArgumentExceptions are passed on to the caller.
        /// </summary>
        public static string ByteArrayToStr(byte[] bytes, Encoding encoding)
        {
            if (encoding == null)
            {
                return null;
            }
            try
            {
                return encoding.GetString(bytes, 0, bytes.Length);
            }
            catch (ArgumentException e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns null when either argument is null. Otherwise it encodes the string without
        /// adding any preamble.
        /// </summary>
        public static byte[] StrToByteArray(string str, Encoding encoding)
        {
            if (encoding == null || str == null)
            {
                return null;
            }
            return encoding.GetBytes(str);
        }

        /// <summary>
        /// Normalizes the name by trimming and lower-casing it, so " UTF-8 " becomes "utf-8", then
        /// asks Encoding.GetEncoding. If that throws, a small fallback table covers the names
        /// DetectEncodingName emits. Any other unknown name, including "gb2312" where the platform
        /// lacks it, ends as null.
        /// </summary>
        public static Encoding StrToEncoding(string encodingName)
        {
            if (String.IsNullOrEmpty(encodingName))
            {
                return null;
            }
            encodingName = encodingName.Trim();
            encodingName = encodingName.ToLower();
            try
            {
                return Encoding.GetEncoding(encodingName);
            }
            catch
            {
                // ok, fall through
                
                // if get to here then encodingName was not found since GetEncoding(encodingName) throws ArgumentException.

                if ("ascii".Equals(encodingName))
                {
                    // Bytes below 128 decode the same way in UTF-8, so UTF-8 serves for ASCII
                    // text.
                    return Encoding.UTF8; 
                }

                if ("utf-8".Equals(encodingName))
                {
                    return Encoding.UTF8;
                }

                if ("utf-16".Equals(encodingName)
                    || "utf-16le".Equals(encodingName))
                {
                    return Encoding.Unicode;
                }

                if ("utf-16be".Equals(encodingName))
                {
                    return Encoding.BigEndianUnicode;
                }
            }
            return null;
        }

        /// <summary>
        /// Produces a name that StrToEncoding accepts, or null when there are no bytes or nothing
        /// is recognized. The byte-order marks are checked first, in this order: UTF-8 EF BB BF,
        /// then FF FE, then FE FF. After that a 100-byte sample is examined. The &amp; 0xFF masks
        /// do not change a byte's value.
        /// </summary>
        public static String DetectEncodingName(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            // 1. Handle bom header for utf-16/utf-16be/utf-8
            if (bytes.Length >= 3 && (bytes[0] & 0xFF) == 0xEF && (bytes[1] & 0xFF) == 0xBB && (bytes[2] & 0xFF) == 0xBF)
            {
                return "utf-8";
            }

            if (bytes.Length >= 2 && (bytes[0] & 0xFF) == 0xFF && (bytes[1] & 0xFF) == 0xFE)
            {
                return "utf-16le";
            }

            if (bytes.Length >= 2 && (bytes[0] & 0xFF) == 0xFE && (bytes[1] & 0xFF) == 0xFF)
            {
                return "utf-16be";
            }

            // 2. Sample first 100 bytes if any bytes large 127, then GB2312?, 
            byte[] sample = null;
            // Sample choice: up to 100 bytes uses the whole array. For 101 to 199 bytes it takes
            // the last 100, so 150 bytes gives indexes 50 to 149. For 200 or more it takes the 100
            // bytes starting at the midpoint, so 1000 bytes gives indexes 500 to 599.
            if (bytes.Length <= 100)
            {
                sample = bytes;
            }
            else if (bytes.Length > 100 && bytes.Length < 200)
            {
                sample = new byte[100];
                System.Buffer.BlockCopy(bytes, bytes.Length - 100, sample, 0, 100);
            }
            else if (bytes.Length >= 200)
            {
                sample = new byte[100];
                System.Buffer.BlockCopy(bytes, bytes.Length / 2, sample, 0, 100);
            }

            bool anyBigByte = false;
            foreach (var b in sample)
            {
                if ((b & 0xFF) > 127)
                {
                    anyBigByte = true;
                    break;
                }
            }

            // Only the sample is checked. A 1000-byte file whose non-ASCII bytes all lie before
            // index 500 is still reported as "ascii".
            if (!anyBigByte)
            {
                return "ascii";
            }

            // When high bytes are present, GBKEncoder.IsGBKText makes the decision. A sample it
            // rejects falls through to null.
            if (GBKEncoder.IsGBKText(sample))
            {
                return "gb2312";
            }

            return null;
        }

        /// <summary>
        /// Uses the same three marks, in the same order, as DetectEncodingName. When a mark is
        /// found it returns a new, shorter array, and otherwise the same array. For example, [EF BB
        /// BF 41] gives [41] and [FF FE] gives an empty array. Null or empty input is returned as
        /// is.
        /// </summary>
        public static byte[] FilterByteOrderMark(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return bytes;
            }

            // 1. Handle bom header for utf-16/utf-16be/utf-8
            if (bytes.Length >= 3 && (bytes[0] & 0xFF) == 0xEF && (bytes[1] & 0xFF) == 0xBB && (bytes[2] & 0xFF) == 0xBF)
            {
                // utf-8
                byte[] nb = new byte[bytes.Length - 3];
                System.Buffer.BlockCopy(bytes, 3, nb, 0, bytes.Length - 3);
                return nb;
            }

            if (bytes.Length >= 2 && (bytes[0] & 0xFF) == 0xFF && (bytes[1] & 0xFF) == 0xFE)
            {
                // utf-16le
                byte[] nb = new byte[bytes.Length - 2];
                System.Buffer.BlockCopy(bytes, 2, nb, 0, bytes.Length - 2);
                return nb;
            }

            if (bytes.Length >= 2 && (bytes[0] & 0xFF) == 0xFE && (bytes[1] & 0xFF) == 0xFF)
            {
                // utf-16be
                byte[] nb = new byte[bytes.Length - 2];
                System.Buffer.BlockCopy(bytes, 2, nb, 0, bytes.Length - 2);
                return nb;
            }

            return bytes;
        }

        /// <summary>
        /// This is the UTF-8 encoding that isThreePlusBytesChar uses for its byte counts.
        /// </summary>
        public static Encoding GetDefaultEncoding()
        {
            return Encoding.UTF8;
        }

        /// <summary>
        /// Matches ASCII letters and digits only. The '1'-'9' range plus '0' together cover all ten
        /// digits, and full-width forms are not included.
        /// </summary>
        public static bool isEnglishAlphabetOrNumeric(char c)
        {
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '1' && c <= '9') || c == '0')
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only these four characters count; other Unicode spaces return false.
        /// </summary>
        public static bool isSpace(char c)
        {
            return c == ' ' || c == '\t' || c == '\r' || c == '\n';
        }

        /// <summary>
        /// Counts the character's UTF-8 bytes: 'A' is 1 byte (false), 'é' is 2 (false) and '中' is 3
        /// (true). Any encoding exception yields false.
        /// </summary>
        public static bool isThreePlusBytesChar(char c)
        {
            try
            {
                int length = GetDefaultEncoding().GetByteCount(c.ToString());
                if (length >= 3)
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive suffix test, so "Book.TXT" is true. Null or empty gives false.
        /// </summary>
        public static bool isTxtFile(string pathOrName)
        {
            return !String.IsNullOrEmpty(pathOrName) && pathOrName.ToLower().EndsWith(".txt");
        }

        public static bool isEpubFile(string pathOrName)
        {
            return !String.IsNullOrEmpty(pathOrName) && pathOrName.ToLower().EndsWith(".epub");
        }

        /// <summary>
        /// SetSource reads the image from the stream before the stream and store are disposed.
        /// FileMode.Open makes a missing file throw.
        /// </summary>
        public static BitmapImage ReadImage(string realImageFilePath)
        {
            BitmapImage bitmapImage = new BitmapImage();
            using (var file = IsolatedStorageFile.GetUserStoreForApplication())
            using (var fileStream = file.OpenFile(realImageFilePath, FileMode.Open, FileAccess.Read))
            {
                bitmapImage.SetSource(fileStream);
            } 
            return bitmapImage;
        }        

        /// <summary>
        /// Reads the whole file as text with StreamReader's defaults. Returns null when the file is
        /// missing, and IsolatedStorageException is passed on. In CreateEpubFile a null result
        /// makes the next parse throw, which the outer catch turns into an EpubParseException.
        /// </summary>
        private static string ReadFileByFullPath(string fileFullPath)
        {
            IsolatedStorageFile isolatedStorage = null;
            try
            {
                isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                if (isolatedStorage.FileExists(fileFullPath))
                {
                    using (IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(fileFullPath, FileMode.Open, isolatedStorage))
                    {
                        using (StreamReader reader = new StreamReader(fileStream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }

            }
            catch (IsolatedStorageException)
            {
                throw;
            }
            finally
            {
                if (isolatedStorage != null)
                {
                    isolatedStorage.Dispose();
                }
            }

            return null;
        }

        /// <summary>
        /// Imports an EPUB. For "Alice.epub" it saves BookInfo under TEMP\Alice.txt, copies the
        /// bytes to TEMP\Alice.epub and unzips them into TEMP\Alice\. It then parses the OPF and
        /// NCX, writes the concatenated stripped spine text to TEMP\Alice.txt, and finally writes
        /// ROOT\Alice.epub, which puts the book on the shelf. ExtractEpubFileToTemp runs before the
        /// try below, so exceptions it throws reach the caller without the setting being cleared.
        /// </summary>
        public static void CreateEpubFile(string rootEpubFileName, byte[] bytes)
        {
            string bookFilePath = GetRealFilePath(rootEpubFileName);
            BookInfo bookInfo = new BookInfo(bookFilePath);
            bookInfo.CreatedDateTime = DateTime.Now;
            bookInfo.LastReadFileOffset = 0;
            bookInfo.LastReadPercentage = 0;
            bookInfo.Title = TxtReaderUtilities.GetBookTitle(rootEpubFileName);
            SettingHelper.SaveSetting(bookFilePath, bookInfo);

            // save
            CreateFileReal(TEMP_FOLDER_PATH + rootEpubFileName, bytes);

            // extract epub file to local tempdir
            ExtractEpubFileToTemp(rootEpubFileName);

            // parse extracted ".opf" file to get the spine elements.
            StringBuilder sb = new StringBuilder();
            String epubExtracteFolderPath = null;
            try
            {
                // The folder path ends in a backslash so relative paths can be appended directly,
                // as in "TEMP\Alice\" + "META-INF\container.xml".
                String epubFileName = System.IO.Path.GetFileNameWithoutExtension(rootEpubFileName) + "\\";
                epubExtracteFolderPath = TEMP_FOLDER_PATH + epubFileName;

                // Step 1, read and parse META-INF\container.xml, get .opf file, for example, OEBPS\content.opf
                String containerXmlContent = ReadFileByFullPath(epubExtracteFolderPath + "META-INF\\container.xml");
                XDocument containeXmlDoc = XDocument.Parse(containerXmlContent);
                // container.xml elements sit in its default namespace, so each name must be
                // qualified with it; an unqualified Element call would return null.
                XNamespace containerOpfDefaultNamespace = containeXmlDoc.Root.GetDefaultNamespace();
                XElement xEleRootfiles = containeXmlDoc.Root.Element(containerOpfDefaultNamespace + "rootfiles");
                if (xEleRootfiles == null)
                {
                    throw new EpubParseException("No rootfiles element in META-INF/container.xml");
                }
                XElement xEleRootFile = xEleRootfiles.Element(containerOpfDefaultNamespace + "rootfile");
                if (xEleRootFile == null)
                {
                    throw new EpubParseException("No rootfile element in META-INF/container.xml");
                }
                XAttribute xAttrOpfFile = xEleRootFile.Attribute("full-path");
                if (xAttrOpfFile == null)
                {
                    throw new EpubParseException("No full-path attribute in the rootfile element");
                }
                String opfFileName = xAttrOpfFile.Value; // OEBPS\content.opf

                // OEBPS
                String opfParentPath = System.IO.Path.GetDirectoryName(opfFileName);

                // Step 2, read and parse the ".opf" file, get the spine
                String OpfXmlContent = ReadFileByFullPath(epubExtracteFolderPath + opfFileName);
                XDocument opfXmlDoc = XDocument.Parse(OpfXmlContent);
                XNamespace opfXmlDefaultNamespace = opfXmlDoc.Root.GetDefaultNamespace();

                // Get book metadata: book title, author
                XElement xOpfMetadata = opfXmlDoc.Root.Element(opfXmlDefaultNamespace + "metadata");
                if (xOpfMetadata != null)
                {
                    // Title and creator live in the Dublin Core namespace, not the OPF default
                    // one. Only the first element of each is read, and a missing or empty value
                    // keeps the title taken from the file name.
                    string strDCNS = "{http://purl.org/dc/elements/1.1/}"; // DC Name Space
                    XElement xOpfTitle =  xOpfMetadata.Element(strDCNS + "title");
                    if(xOpfTitle != null  && !String.IsNullOrEmpty(xOpfTitle.Value))
                    {
                        bookInfo.Title = xOpfTitle.Value;
                    }

                    XElement xOpfCreator = xOpfMetadata.Element(strDCNS + "creator"); // Author
                    if (xOpfCreator != null && !String.IsNullOrEmpty(xOpfCreator.Value))
                    {
                        bookInfo.Author = xOpfCreator.Value;
                    }
                }

                // Parse Manifest
                XElement xOpfManifest = opfXmlDoc.Root.Element(opfXmlDefaultNamespace + "manifest");
                if (xOpfManifest == null)
                {
                    throw new EpubParseException("No manifest element in OPF XML");
                }

                IEnumerable<XElement> xOpfItems = xOpfManifest.Elements(opfXmlDefaultNamespace + "item");
                // Maps manifest id to href. Items lacking an id or href are skipped and a repeated
                // id keeps its first href, so spine entries pointing at skipped ids drop out
                // later.
                Dictionary<string, string> opfItemDict = new Dictionary<string, string>();
                bool coverImageFound = false;
                bool tocNcxFound = false;
                foreach (XElement xOpfItem in xOpfItems)
                {
                    XAttribute xAttrItemId = xOpfItem.Attribute("id");
                    XAttribute xAttrItemHref = xOpfItem.Attribute("href");
                    XAttribute xAttrMediaType = xOpfItem.Attribute("media-type");

                    if (xAttrItemId != null && !String.IsNullOrEmpty(xAttrItemId.Value)
                        && !opfItemDict.ContainsKey(xAttrItemId.Value)
                        && xAttrItemHref != null && !String.IsNullOrEmpty(xAttrItemHref.Value))
                    {
                        opfItemDict.Add(xAttrItemId.Value, xAttrItemHref.Value);
                                    
                        // The cover is the first PNG or JPEG item whose id or href contains
                        // "cover", ignoring case. Its path is resolved inside the extracted OPF
                        // folder.
                        if (!coverImageFound && xAttrMediaType != null && !String.IsNullOrEmpty(xAttrMediaType.Value)
                            && (xAttrMediaType.Value.ToLower().Equals("image/png") || xAttrMediaType.Value.ToLower().Equals("image/jpeg")))
                        {
                            if (xAttrItemId.Value.ToLower().Contains("cover") || xAttrItemHref.Value.ToLower().Contains("cover"))
                            {
                                bookInfo.CoverImageUri = epubExtracteFolderPath + opfParentPath + "\\" + xAttrItemHref.Value;
                                coverImageFound = true;
                            }
                        }

                        // fetch toc file uri
                        if (!tocNcxFound && xAttrMediaType != null && !String.IsNullOrEmpty(xAttrMediaType.Value)
                             && (xAttrMediaType.Value.ToLower().Equals("application/x-dtbncx+xml")))
                        {
                            bookInfo.NcxUri = epubExtracteFolderPath + opfParentPath + "\\" + xAttrItemHref.Value;
                            tocNcxFound = true;
                        }

                    }
                }
                

                // After parsed manifest, we can parse chapters from ncx file 
                Dictionary<string, BookChapter> chapterSrcDict = new Dictionary<string, BookChapter>();
                bookInfo.Chapters = new ObservableCollection<BookChapter>();
                if (!String.IsNullOrEmpty(bookInfo.NcxUri))
                {
                    try
                    {
                        String strNcxContent = ReadFileByFullPath(bookInfo.NcxUri);
                        if (!string.IsNullOrWhiteSpace(strNcxContent))
                        {
                            // Without RegexOptions.Singleline '.' stops at newlines, so removing
                            // them lets the navMap match span the whole document. Parsing just
                            // that fragment leaves its elements in no namespace unless navMap
                            // itself declares one, which suits ParseNavPoint's unqualified names.
                            // Any NCX failure is swallowed, and the book then imports with no
                            // chapters.
                            strNcxContent = Regex.Replace(strNcxContent, "\t|\r|\n|\v|\f", ""); // remove unwanted white space 
                            var match = Regex.Match(strNcxContent, @"<navMap(.*?)</navMap>");
                            if (match.Success)
                            {
                                string navMap = match.Value;
                                var navMapElement = XDocument.Parse(navMap);

                                // Yields the NCX's folder, for example TEMP\Alice\OEBPS.
                                // ParseNavPoint joins chapter sources to it and normalizes the
                                // separators.
                                var ncxParentPath = System.IO.Path.GetDirectoryName(bookInfo.NcxUri.Replace('\\', '/'));

                                ParseNavPoint(navMapElement.Root, ncxParentPath, chapterSrcDict);
                            }
                        }
                    }
                    catch
                    {
                    }
                }


                // Parse Spine
                XElement xOpfSpine = opfXmlDoc.Root.Element(opfXmlDefaultNamespace + "spine");
                if (xOpfSpine == null)
                {
                    throw new EpubParseException("No spine element in OPF XML");
                }

                // chapterOffset is the running UTF-8 byte count of the stripped spine text written
                // so far, which is the encoding StreamWriter uses by default in CreateFileReal. So
                // a chapter's FileOffset is where its text starts in TEMP\name.txt. With items of
                // 1200 and 800 bytes, the second starts at 1200.
                IEnumerable<XElement> xOpfItemRefs = xOpfSpine.Elements(opfXmlDefaultNamespace + "itemref");
                long chapterOffset = 0;
                foreach (XElement xOpfItemRef in xOpfItemRefs)
                {
                    XAttribute xIdrefAttr = xOpfItemRef.Attribute("idref");
                    if (xIdrefAttr != null && !String.IsNullOrEmpty(xIdrefAttr.Value) && opfItemDict.ContainsKey(xIdrefAttr.Value))
                    {
                        String href = opfItemDict[xIdrefAttr.Value];

                        string spineItemFilePath = epubExtracteFolderPath + opfParentPath + "\\" + href;
                        // A missing file gives null. StripHTMLSimple then throws, and the outer
                        // catch clears the setting and rethrows.
                        string opfItemFileContent = ReadFileByFullPath(spineItemFilePath);
                        opfItemFileContent = StripHTMLSimple(opfItemFileContent); // remove all tags
                        byte[] contentBytes = StrToByteArray(opfItemFileContent, Encoding.UTF8);
                        if (contentBytes != null && contentBytes.Length > 0)
                        {
                            // Same normalization as ParseNavPoint, for example
                            // "TEMP\Alice\OEBPS\\text/ch1.html" becomes
                            // "TEMP\Alice\OEBPS\text\ch1.html". A chapter is listed only when a
                            // spine file matches an NCX source, and it is listed in spine order.
                            string src = spineItemFilePath.Replace(@"/", @"\");
                            src = src.Replace(@"\\", @"\");
                            if (chapterSrcDict.ContainsKey(src))
                            {
                                BookChapter chapter = chapterSrcDict[src];
                                chapter.FileOffset = chapterOffset;
                                bookInfo.Chapters.Add(chapter);
                            }
                            chapterOffset += contentBytes.Length;
                        }

                        sb.Append(opfItemFileContent);
                    }
                }
            }
            catch (Exception e)
            {
                // Clears the record saved at the start and keeps only the original message. ROOT
                // gets no copy, so the book stays off the shelf.
                SettingHelper.SaveSetting(bookFilePath, null);
                throw new EpubParseException(e.Message);
            }

            string content = sb.ToString();
            String realFilePath = GetEpubRealFilePath(rootEpubFileName);

            CreateFileReal(realFilePath, content);
            SettingHelper.SaveSettingToStorageNow();

            // save ".epub" file last, so that we can first parse it
            CreateFile(rootEpubFileName, bytes);
        }

        /// <summary>
        /// Walks navPoint children depth-first and creates a BookChapter for each one that has a
        /// non-blank label and content src. The label is the concatenated text of navLabel.
        /// Children are visited only beneath a point that itself has both, and a parent registers
        /// its source before its children, so a duplicate source keeps the outer entry.
        /// </summary>
        private static void ParseNavPoint(XElement xlmtNavPoint, string ncxParentFolderPath, Dictionary<string, BookChapter> chapterSrcDict)
        {
            if (xlmtNavPoint == null || ncxParentFolderPath == null || chapterSrcDict == null)
            {
                return;
            }

            foreach (XElement navPoint in xlmtNavPoint.Elements("navPoint"))
            {
                BookChapter chapter = new BookChapter();
                XElement navLabel = navPoint.Element("navLabel");
                if (navLabel != null && !String.IsNullOrWhiteSpace(navLabel.Value))
                {
                    chapter.Label = navLabel.Value;
                    XElement xContent = navPoint.Element("content");
                    if (xContent != null)
                    {
                        XAttribute srcAttr = xContent.Attribute("src");
                        if (srcAttr != null && !String.IsNullOrWhiteSpace(srcAttr.Value))
                        {
                            string src = srcAttr.Value;
                            // Strips a fragment only when '#' comes after the last '.'.
                            // "ch1.html#s2" becomes "ch1.html" and "ch1#top" becomes "ch1".
                            // "a.html#x.y" is left unchanged, and a src with no '#' is never cut
                            // because -1 < -1 is false.
                            if (src.LastIndexOf('.') < src.LastIndexOf('#'))
                            {
                                src = src.Substring(0, src.LastIndexOf('#'));
                            }
                            // For example "TEMP\Alice\OEBPS" + "\" + "text/ch1.html" becomes
                            // "TEMP\Alice\OEBPS\text\ch1.html". Each Replace pass halves doubled
                            // backslashes.
                            var chapterSrc = ncxParentFolderPath + @"\" + src;
                            chapterSrc = chapterSrc.Replace(@"/", @"\");
                            chapterSrc = chapterSrc.Replace(@"\\", @"\");
                            chapter.Source = chapterSrc;
                            if (!chapterSrcDict.ContainsKey(chapter.Source))
                            {
                                chapterSrcDict.Add(chapter.Source, chapter);
                            }
                            ParseNavPoint(navPoint, ncxParentFolderPath, chapterSrcDict);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extracts into TEMP\&lt;name without extension&gt;, the folder CreateEpubFile later reads
        /// from.
        /// </summary>
        private static void ExtractEpubFileToTemp(string rootFileName)
        {
            ExtractEpubFileToTemp(rootFileName, null, TEMP_FOLDER_PATH + System.IO.Path.GetFileNameWithoutExtension(rootFileName));
        }

        /// <summary>
        /// Runs only when TEMP\inRootArchiveFilePath exists; otherwise it does nothing and the
        /// later reads find no files. Any earlier extraction folder is deleted first so stale
        /// entries cannot mix with the new ones. IsolatedFastZip from the SharpZipLib port unpacks
        /// into the store.
        /// </summary>
        private static void ExtractEpubFileToTemp(string inRootArchiveFilePath, string password, string outFolderPath)
        {
            try
            {
                if (FileExistsReal(TEMP_FOLDER_PATH + inRootArchiveFilePath))
                {
                    DeleteFolder(outFolderPath);
                    IsolatedFastZip fastZip = new IsolatedFastZip();
                    fastZip.ExtractZip(TEMP_FOLDER_PATH + inRootArchiveFilePath, outFolderPath, null);
                }
            }
            catch (IsolatedStorageException e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Example: "a.txt" becomes "ROOT\a.txt".
        /// </summary>
        public static String GetTxtRealFilePath(String txtFileName)
        {
            return ROOT_FOLDER_PATH + txtFileName;
        }

        /// <summary>
        /// Example: "Alice.epub" becomes "TEMP\Alice.txt", the generated text file, not the
        /// archive.
        /// </summary>
        public static String GetEpubRealFilePath(String epubFileName)
        {
            return TEMP_FOLDER_PATH + System.IO.Path.GetFileNameWithoutExtension(epubFileName) + ".txt";
        }

        /// <summary>
        /// The extension check ignores case; every name not ending in .epub gets the ROOT path.
        /// </summary>
        public static String GetRealFilePath(String fileName)
        {
            if (FileHelper.isEpubFile(fileName))
            {
                return GetEpubRealFilePath(fileName);
            }
            return GetTxtRealFilePath(fileName);
        }

        /// <summary>
        /// Each listed character becomes a space, and then only the ends are trimmed, so "a:b?.txt"
        /// becomes "a b .txt". Null or empty is returned unchanged. Length is not limited here.
        /// </summary>
        public static string FilterInvalidCharFromFileName(string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                return fileName;
            }
            
            fileName = fileName.Replace("\\", " ");
            fileName = fileName.Replace("\n", " ");
            fileName = fileName.Replace("\r", " ");
            fileName = fileName.Replace("\t", " ");
            fileName = fileName.Replace("\f", " ");
            fileName = fileName.Replace("/", " ");
            fileName = fileName.Replace(":", " ");
            fileName = fileName.Replace("*", " ");
            fileName = fileName.Replace("?", " ");
            fileName = fileName.Replace("\"", " ");
            fileName = fileName.Replace("<", " ");
            fileName = fileName.Replace(">", " ");
            fileName = fileName.Replace("|", " ");

            fileName = fileName.Trim();
            return fileName;
        }

        /// <summary>
        /// The order matters. Newlines are turned into spaces first, so the &lt;br&gt;, &lt;div&gt;
        /// and &lt;p&gt; breaks added next are the only line breaks, and the &lt;head&gt; pattern
        /// can match across the original lines. Entities of 2 to 6 characters such as "&amp;nbsp;"
        /// or "&amp;amp;" are removed rather than decoded, and all remaining tags are removed last.
        /// Closing tags add no breaks. Any exception, including one from null input, becomes
        /// EpubParseException.
        /// </summary>
        private static String StripHTMLSimple(String source)
        {
            try
            {
                string result = source;
                result = Regex.Replace(result, "(\r)|(\n)", " ", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, "<head>(.*?)</head>", String.Empty, RegexOptions.IgnoreCase);
                result = Regex.Replace(result, "<br([^>])*>", " \r\n", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, "(<div([^>])*>)|(<p>)|(<p ([^>])*>)", "\r\n\r\n", RegexOptions.IgnoreCase);
                result = Regex.Replace(result, "&(.{2,6});", String.Empty, RegexOptions.IgnoreCase);
                result = Regex.Replace(result, "<[^>]*>", String.Empty, RegexOptions.IgnoreCase);
                return result;
            }
            catch
            {
                throw new EpubParseException("Regex exception");
            }
        }

        /// <summary>
        /// True when the decoded pixel width is at most 100.
        /// </summary>
        public static Boolean IsThumnail(BitmapImage bitmapImage)
        {
            WriteableBitmap writableBitmap = new WriteableBitmap(bitmapImage);
            if (writableBitmap.PixelWidth <= THUMNAIL_WIDTH)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the thumbnail next to the source with ".100" before the extension, so "img\a.jpg"
        /// becomes "img\a.100.jpg", replacing any old one. The height keeps the aspect ratio with
        /// integer division: 600×900 gives 100×150, and 300×100 gives 100×33. The data is always
        /// JPEG at quality 85, even under a .png name. Returns null when there is no extension or
        /// on any failure, including a zero source width.
        /// </summary>
        public static string CreateImageThumnail(BitmapImage sourceBitmapImage, string sourceAbsolutePath)
        {
            String thumnailAbsolutePath = null;
            try
            {
                string sourceExtensionString = System.IO.Path.GetExtension(sourceAbsolutePath);
                if (!String.IsNullOrWhiteSpace(sourceExtensionString))
                {
                    thumnailAbsolutePath = sourceAbsolutePath.Substring(0, sourceAbsolutePath.Length - sourceExtensionString.Length) + ".100" + sourceExtensionString;
                    using (var file = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (file.FileExists(thumnailAbsolutePath))
                        {
                            file.DeleteFile(thumnailAbsolutePath);
                        }

                        using (var fileStream = file.CreateFile(thumnailAbsolutePath))
                        {
                            WriteableBitmap writableBitmap = new WriteableBitmap(sourceBitmapImage);
                            int thumanailHeight = THUMNAIL_WIDTH * writableBitmap.PixelHeight / writableBitmap.PixelWidth;
                            writableBitmap.SaveJpeg(fileStream, THUMNAIL_WIDTH, thumanailHeight, 0, 85);
                        }
                    }
                }
            }
            catch
            {
                return null;
            }

            return thumnailAbsolutePath;
        }
    }
}
