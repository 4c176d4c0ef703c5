using System.Runtime.InteropServices;

namespace Kiln.Core;

/// <summary>
/// Moves a path to the Windows Recycle Bin via the shell (SHFileOperation) — recoverable, unlike a permanent delete.
/// </summary>
public static class Recycle
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCTW
    {
        public nint hwnd;
        public uint wFunc;
        /// <summary>
        /// The marshaller adds one terminator and this string carries the other, ending the path
        /// list with two nulls.
        /// </summary>
        public string pFrom;   // double-null-terminated
        public string pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref SHFILEOPSTRUCTW op);

    private const uint FO_DELETE = 3;
    private const ushort FOF_ALLOWUNDO = 0x40, FOF_NOCONFIRMATION = 0x10, FOF_SILENT = 0x4;

    /// <summary>Sends <paramref name="path"/> (a file or a folder) to the Recycle Bin.</summary>
    public static void Delete(string path)
    {
        var op = new SHFILEOPSTRUCTW
        {
            wFunc = FO_DELETE,
            pFrom = path + "\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT,
        };
        var result = SHFileOperationW(ref op);
        // Any nonzero shell result is raised as an IOException carrying the code and the path.
        if (result != 0) throw new IOException($"无法移入回收站（{result}）：{path}");
    }
}
