/*
 * Supplies the app's name and version, a process-wide log file, and the text shown to users for
 * exceptions. The log is opened once, on first use of Log, by its static constructor. That
 * constructor moves any existing log aside before creating a fresh file. After that, every Write
 * appends one timestamped line under a lock and flushes it at once.
 */
using System.Net.Sockets;
using System.Reflection;

namespace Kiln.Core;

public static class AppInfo
{
    /// <summary>Product name.</summary>
    public const string ShortName = "Kiln";

    /// <summary>
    /// Takes the informational version with any '+' build-metadata suffix cut off, so
    /// "1.4.0+abc123" gives "1.4.0". Without that attribute it falls back to the three-part
    /// assembly version, then to the fixed string.
    /// </summary>
    public static string Version =>
        typeof(AppInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion
            .Split('+')[0]
        ?? typeof(AppInfo).Assembly.GetName().Version?.ToString(3)
        ?? "0.2.10w";

    public const string Author = "SyviZa";
}

/// <summary>Writes to Log1.txt; while the launcher is running, Log2.txt holds the previous run.</summary>
public static class Log
{
    /// <summary>
    /// Serializes writes so that lines from different threads don't interleave within the file.
    /// </summary>
    private static readonly object Gate = new();
    private static FileStream? _handle;

    static Log()
    {
        // Any failure here leaves _handle null, which makes Write a silent no-op instead of
        // failing the type initializer.
        try
        {
            var current = LogFile;
            if (File.Exists(current))
            {
                var rotated = Path.Combine(Paths.Logs, "Log2.txt");
                // Delete and move each fail on their own without stopping the open below; if the
                // move fails, FileMode.Create truncates the old log instead.
                try { File.Delete(rotated); } catch { }
                try { File.Move(current, rotated); } catch { }
            }
            // FileShare.Read lets other processes read the log while this handle keeps it open for
            // writing.
            _handle = File.Open(current, FileMode.Create, FileAccess.Write, FileShare.Read);
        }
        catch { _handle = null; }
    }

    public static string LogFile => Path.Combine(Paths.Logs, "Log1.txt");

    public static void Write(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] {message}\n";
        lock (Gate)
        {
            if (_handle == null) return;
            try
            {
                _handle.Write(System.Text.Encoding.UTF8.GetBytes(line));
                // Flushing after every line keeps the file current even if the process ends
                // abruptly.
                _handle.Flush();
            }
            catch { }
        }
    }

    /// <summary>Alias of <see cref="Write"/>.</summary>
    public static void log(string message) => Write(message);
}

/// <summary>Expected, user-facing error.</summary>
public sealed class LauncherException(string message) : Exception(message);

/// <summary>Translates exceptions for display.</summary>
public static class ExceptionExtensions
{
    /// <summary>
    /// Maps exception and its 1st inner SocketException to text shown to a user.
    /// </summary>
    public static string Friendly(this Exception e)
    {
        // Socket-level HTTP failures get the socket error code appended, so a refused connection
        // reads as the message followed by "(ConnectionRefused)".
        return e switch
        {
            LauncherException le => le.Message,
            OperationCanceledException => "已取消",
            HttpRequestException httpEx when httpEx.InnerException is SocketException sockEx =>
                $"{httpEx.Message} ({sockEx.SocketErrorCode})",
            _ => e.Message,
        };
    }
}
