/*
 * Downloader states (idle, downloading, paused) and a file-downloaded callback delegate.
 */
using System;

namespace TXTReader.Reader
{
    public enum DownloaderStateEnum
    {
        Idle,
        Downloading,
        Paused
    };
    public delegate void FileDownloadedDelegate(object sender, EventArgs e);
}
