/*
 * Describes one library: its name, disk path, download URL, hash, size and native details.
 * Download builds a DownloadItem from these, or returns null when the URL is null or empty.
 */
namespace Kiln.Core;

/// <summary>一个支持库（含下载参数）</summary>
public sealed class McLibrary
{
    public string Name = "";
    /// <summary>库文件在磁盘上的路径</summary>
    public string Path = "";
    public string Url;
    public string Sha1;
    public long? Size;
    public IReadOnlyList<string> Exclude = Array.Empty<string>();
    public bool IsNatives;
    public string NativeArch;

    public DownloadItem Download
    {
        get
        {
            string u = Url;
            return u == null || u.Length == 0 ? null : new DownloadItem(u, Path, Sha1, Size);
        }
    }
}
