using Microsoft.Win32;

namespace YoutubeNet
{
    /// <summary>
    /// ダウンロードの進捗デリゲート
    /// </summary>
    public delegate void DownloadProgressHandler(object sender, ProgressEvent e);
}
