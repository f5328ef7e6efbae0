/*
 * Drives the Downloader singleton directly, with no screens, against a local SitesServer that both
 * default proxies point at, so addresses such as m.gutenberg.org or books.example are answered
 * locally. Each test builds DownloadTasks, queues them, and pumps the dispatcher on the test
 * thread until every task is downloaded or failed. It then checks the task's state, health and
 * message, and the files written to isolated storage. The constructor has to run before any
 * download so that requests reach the server. Dispose stops the server before the base class
 * tidies up.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Threading;
using Sites;
using TXTReader.Reader;
using TXTReader.Resources;
using Xunit;

namespace TXTReader.Tests
{
    public class DownloaderTests : PhoneTest
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own server, which
        /// Dispose stops.
        /// </summary>
        private readonly SitesServer sites = SitesServer.Start();

        public DownloaderTests()
        {
            WebRequest.DefaultWebProxy = new WebProxy(sites.ProxyUri);
            HttpClient.DefaultProxy = new WebProxy(sites.ProxyUri);
            // The test thread becomes the phone's UI thread here; Download and the waits below
            // pump it so the downloader's callbacks can run.
            Dispatcher.Current.Attach();
        }

        public override void Dispose()
        {
            sites.Dispose();
            base.Dispose();
        }

        // Queues the task and runs the phone's UI thread until the downloader is done with it.
        private static DownloadTask Download(DownloadTask task)
        {
            Downloader.Singleton.AppendTask(task);
            // At most 60 one-second waits: a task that never finishes comes back after about a
            // minute in its current state, so the assertions fail instead of hanging.
            for (int i = 0; i < 60 && task.State != DownloadTaskStateEnum.Downloaded && task.State != DownloadTaskStateEnum.Failed; i++)
            {
                Dispatcher.Current.Wait(TimeSpan.FromSeconds(1));
            }
            return task;
        }

        private static DownloadTask Gutenberg(int number, string title)
        {
            DownloadTask task = new DownloadTask();
            task.DownloadTaskType = DownloadTaskTypeEnum.Gutenberg;
            task.DownloadPath = "http://m.gutenberg.org/ebooks/" + number + ".opds";
            task.Title = title;
            return task;
        }

        // A web page's download: the response the page got, handed to the downloader as the page does.
        private static DownloadTask Website(string address, string title)
        {
            HttpWebRequest request = WebRequest.CreateHttp(address);
            request.AllowReadStreamBuffering = true;
            DownloadTask task = new DownloadTask();
            task.DownloadTaskType = DownloadTaskTypeEnum.Website;
            task.DownloadPath = address;
            task.Title = title;
            task.FileType = DownloadTaskFileTypeEnum.TXT;
            // The response is fetched here, synchronously and before queuing, so the downloader
            // only reads the finished WebResponse, as it would from a page.
            task.WebResponse = (HttpWebResponse)request.GetResponse();
            return task;
        }

        private static string ReadBook(string name)
        {
            using (StreamReader reader = new StreamReader(FileHelper.NewIsolatedStorageFileStream(name, FileMode.Open)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void GutenbergBooksGetValidAndUniqueFileNames()
        {
            // Invalid characters in the title become spaces or are dropped, and the second book
            // with the same title gets "(2)", as the expected names below show.
            DownloadTask first = Download(Gutenberg(1342, "Pride: and/Prejudice?"));
            DownloadTask second = Download(Gutenberg(1661, "Pride: and/Prejudice?"));
            DownloadTask third = Download(Gutenberg(74, new string('x', 200)));

            // The 200-character title is cut so that the name plus ".txt" is exactly
            // MaxFileNameLength characters long.
            string longName = new string('x', FileHelper.MaxFileNameLength - 4) + ".txt";
            // Ordinal order puts "(2)" first because '(' sorts before '.', so the expected array
            // is in the order the query gives.
            Assert.Equal(new[] { "Pride  and Prejudice(2).txt", "Pride  and Prejudice.txt", longName },
                FileHelper.GetAllFileInfos().Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(DownloadTaskStateEnum.Downloaded, second.State);
            Assert.Equal(DownloadTaskHealthEnum.Normal, first.Health);
            Assert.Equal(DownloadTaskHealthEnum.Warning, third.Health);
            Assert.Equal(AppResources.Other_FileNameTooLong, third.Message);
            Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "gutenberg", "Fiction", "1342.txt")),
                ReadBook("Pride  and Prejudice.txt"));
            // The stored title comes from the file name, "(2)" included, not from the task's
            // title.
            Assert.Equal("Pride  and Prejudice(2)", FileHelper.GetBookInfo("ROOT\\Pride  and Prejudice(2).txt").Title);
        }

        [Fact]
        public void WebsiteTextInGbkIsSavedAsUtf8()
        {
            DownloadTask task = Website("http://books.example/peach-blossom-spring.txt", "Peach Blossom Spring");

            Assert.Equal(DownloadTaskStateEnum.Downloaded, Download(task).State);
            // Code page 936 (GBK) is only available on .NET once this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            byte[] gbk = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "web", "books.example", "peach-blossom-spring.txt"));
            Assert.Equal(Encoding.GetEncoding(936).GetString(gbk), ReadBook("Peach Blossom Spring.txt"));
        }

        [Fact]
        public void ReservedDropboxNamesAndUnknownCharsetsFailWithTheirMessage()
        {
            // A saved token makes the downloader try Dropbox, so the failure comes from the
            // reserved characters in the path and not from a missing sign-in.
            SettingHelper.SaveSetting(SettingHelper.SETTING_USER_TOKEN, "token");
            DownloadTask dropbox = new DownloadTask();
            dropbox.DownloadTaskType = DownloadTaskTypeEnum.Dropbox;
            dropbox.DownloadPath = "/Notes (draft).txt";
            dropbox.Title = "Notes (draft)";
            Assert.Equal(string.Format(AppResources.Other_OtherDropboxError, " , = + ( )"), Download(dropbox).Message);

            DownloadTask web = Website("http://books.example/unknown-charset.txt", "Unknown");
            Assert.Equal(string.Format(AppResources.Other_EncodingNotSupported, "(x-unknown) "), Download(web).Message);
            // Neither failed task may leave a file behind in the library.
            Assert.Empty(FileHelper.GetAllFileInfos());
        }

        [Fact]
        public void ADropboxFileTheServerRefusesFailsAndSavesNothing()
        {
            // no account signed in: the server answers 401 with a JSON error
            DownloadTask dropbox = new DownloadTask();
            dropbox.DownloadTaskType = DownloadTaskTypeEnum.Dropbox;
            dropbox.DownloadPath = "/The Gift of the Magi.txt";
            dropbox.Title = "The Gift of the Magi";
            Assert.Equal(DownloadTaskStateEnum.Failed, Download(dropbox).State);
            Assert.Empty(FileHelper.GetAllFileInfos());
        }

        [Fact]
        public void AnUnsupportedTaskIsDroppedAndTheNextOneStillDownloads()
        {
            DownloadTask unsupported = new DownloadTask();
            // The value is cast straight to the enum. The task is queued without waiting, and the
            // book queued after it proves the queue moves past it.
            unsupported.DownloadTaskType = (DownloadTaskTypeEnum)4;
            Downloader.Singleton.AppendTask(unsupported);
            Assert.Equal(DownloadTaskStateEnum.Downloaded, Download(Gutenberg(1342, "Pride and Prejudice")).State);
        }

        [Fact]
        public void ClearingTheListWhileABookDownloadsKeepsTheNextBookWaitingForIt()
        {
            // the first book's request hangs on a slow connection until the list has been cleared and a second book queued
            TcpListener slow = new TcpListener(IPAddress.Loopback, 0);
            slow.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)slow.LocalEndpoint).Port + "/");
            DownloadTask first = Gutenberg(1342, "First");
            Downloader.Singleton.AppendTask(first);
            // Pump until the downloader's request reaches the silent listener, so the list is
            // cleared while that book is truly in flight.
            while (!slow.Pending())
            {
                Dispatcher.Current.Wait(TimeSpan.FromMilliseconds(100));
            }
            TcpClient connection = slow.AcceptTcpClient();
            // The proxy is set back before the second book is queued, so only the first request
            // goes to the silent listener.
            WebRequest.DefaultWebProxy = new WebProxy(sites.ProxyUri);
            Downloader.Singleton.ClearTasks();
            DownloadTask second = Gutenberg(1661, "Second");
            Downloader.Singleton.AppendTask(second);
            Dispatcher.Current.Wait(TimeSpan.FromSeconds(3));
            // Closing the connection makes the hung request fail, after the second book has waited
            // 3 seconds behind it.
            connection.Close();
            slow.Stop();

            Assert.Equal(DownloadTaskStateEnum.Downloaded, Download(second).State);
            // The first book ends as failed, and the second still downloads and is saved under its
            // own title.
            Assert.Equal(DownloadTaskStateEnum.Failed, first.State);
            Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "gutenberg", "Fiction", "1661.txt")), ReadBook("Second.txt"));
        }

        [Fact]
        public void TheAppsWebClientAnswersWhenTheServerAnswersWithAnError()
        {
            ManualResetEvent answered = new ManualResetEvent(false);
            // It starts out non-null, so the null checked below can only come from the callback.
            byte[] content = new byte[1];
            new TXTReader.Reader.WebClient((bytes, url) => { content = bytes; answered.Set(); }).Get("http://books.example/missing.txt");
            // A bounded wait, so a callback that is never called fails the test instead of
            // blocking it.
            Assert.True(answered.WaitOne(TimeSpan.FromSeconds(10)));
            Assert.Null(content);
        }
    }
}
