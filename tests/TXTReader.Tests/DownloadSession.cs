namespace TXTReader.Tests
{
    /// <summary>A newly installed app, started again past its first-launch help, on the main page's download item.</summary>
    public abstract class DownloadSession : PhoneSession
    {
        protected void OpenDownloads()
        {
            Phone.Launch();
            Thread.Sleep(1000); // the app configuration it downloads at start arrives in real time
            Do("launch", "swipe left Panorama", "swipe left Panorama");
        }

        /// <summary>Runs the commands, then waits until the loaded list shows the text.</summary>
        protected string Load(string text, params string[] commands)
        {
            Do(commands);
            return WaitFor(text);
        }
    }
}
