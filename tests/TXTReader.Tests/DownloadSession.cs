using System.Windows.Media.Imaging;
using TXTReader.Atom;

namespace TXTReader.Tests
{
    /// <summary>A newly installed app, started again past its first-launch help, on the main page's download item.</summary>
    public abstract class DownloadSession : PhoneSession
    {
        protected void OpenDownloads()
        {
            Phone.Launch();
            Thread.Sleep(1000); // the app configuration it downloads at start arrives in real time
            // The download item sits two left swipes past the panorama's first item.
            Do("launch", "swipe left Panorama", "swipe left Panorama");
        }

        /// <summary>Runs the commands, then waits until the loaded list shows the text.</summary>
        protected string Load(string text, params string[] commands)
        {
            Do(commands);
            return WaitFor(text);
        }

        protected const string EmbeddedPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

        /// <summary>The bytes a catalog reader's image shows for an entry whose link embeds EmbeddedPng.</summary>
        protected static byte[] ShownImage(Func<Entry, BitmapImage> getImageFromEntry, string entryId)
        {
            Entry entry = new Entry { ID = entryId, Links = new[] { new Link { Type = "image/png", Href = "data:image/png;base64," + EmbeddedPng } } };
            MemoryStream shown = new MemoryStream();
            // Re-encoding at quality 100 gives bytes that two readers' images can be compared by,
            // however each decoded the PNG.
            new WriteableBitmap(getImageFromEntry(entry)).SaveJpeg(shown, 1, 1, 0, 100);
            return shown.ToArray();
        }
    }
}
