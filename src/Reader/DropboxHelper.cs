namespace TXTReader.Reader
{
    /// <summary>
    /// Const values are compiled into callers; changing them means rebuilding those callers.
    /// </summary>
    public static class DropboxHelper
    {
        // the app's key and secret from Dropbox (placeholders)
        public const string API_KEY = "YOUR_DROPBOX_API_KEY";
        public const string API_SECRET = "YOUR_DROPBOX_API_SECRET";
    }
}
