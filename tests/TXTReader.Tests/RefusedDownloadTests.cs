using System.Net;
using System.Windows.Threading;
using Sites;
using TXTReader.Reader;
using TXTReader.Resources;
using Xunit;

namespace TXTReader.Tests
{
    public class RefusedDownloadTests : PhoneTest
    {
        private readonly SitesServer sites = SitesServer.Start();

        public RefusedDownloadTests()
        {
            WebRequest.DefaultWebProxy = new WebProxy(sites.ProxyUri);
            HttpClient.DefaultProxy = new WebProxy(sites.ProxyUri);
            Dispatcher.Current.Attach();
        }

        public override void Dispose()
        {
            sites.Dispose();
            base.Dispose();
        }

        private static DownloadTask Download(DownloadTask task)
        {
            Downloader.Singleton.AppendTask(task);
            for (int i = 0; i < 60 && task.State != DownloadTaskStateEnum.Failed; i++)
            {
                Dispatcher.Current.Wait(TimeSpan.FromSeconds(1));
            }
            return task;
        }

        [Fact]
        public void ReservedDropboxNamesAndUnknownCharsetsFailWithTheirMessage()
        {
            SettingHelper.SaveSetting(SettingHelper.SETTING_USER_TOKEN, "token");
            DownloadTask dropbox = new DownloadTask();
            dropbox.DownloadTaskType = DownloadTaskTypeEnum.Dropbox;
            dropbox.DownloadPath = "/Notes (draft).txt";
            dropbox.Title = "Notes (draft)";
            Assert.Equal(string.Format(AppResources.Other_OtherDropboxError, " , = + ( )"), Download(dropbox).Message);

            HttpWebRequest request = WebRequest.CreateHttp("http://books.example/unknown-charset.txt");
            request.AllowReadStreamBuffering = true;
            DownloadTask web = new DownloadTask();
            web.DownloadTaskType = DownloadTaskTypeEnum.Website;
            web.DownloadPath = request.RequestUri.AbsoluteUri;
            web.Title = "Unknown";
            web.FileType = DownloadTaskFileTypeEnum.TXT;
            web.WebResponse = (HttpWebResponse)request.GetResponse();
            Assert.Equal(string.Format(AppResources.Other_EncodingNotSupported, "(x-unknown) "), Download(web).Message);
            Assert.Empty(FileHelper.GetAllFileInfos());
        }
    }
}
