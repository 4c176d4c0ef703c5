using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Kiln.Core.Tests;

/// <summary>Keeps every test away from the user's own Kiln folders.</summary>
static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "kiln-tests-" + Guid.NewGuid().ToString("N"));

    // Paths reads the application-data folders once, on first use; on Linux .NET takes them from
    // the XDG variables, so pointing those at a temporary root before any test runs is enough.
    // .NET gives an empty path for a folder that does not exist, so both are created.
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewFolder(string name = "t")
    {
        var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>
/// A small HTTP server on 127.0.0.1 that answers from a table of paths, for the downloads a job
/// makes from URLs that come from data or settings.
/// </summary>
sealed class LocalServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Dictionary<string, Func<HttpListenerRequest, (int Status, byte[] Body)>> _routes = new();
    public string Root { get; }
    public List<string> Requests { get; } = [];

    public LocalServer()
    {
        Root = Listen(_listener);
        _ = Task.Run(Serve);
    }

    /// <summary>Starts <paramref name="listener"/> on a free port of 127.0.0.1 and returns its root address.</summary>
    internal static string Listen(HttpListener listener)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var root = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(root + "/");
        listener.Start();
        return root;
    }

    public string Url(string path) => Root + path;

    public LocalServer Add(string path, byte[] body) => Add(path, _ => (200, body));
    public LocalServer Add(string path, string body) => Add(path, System.Text.Encoding.UTF8.GetBytes(body));
    public LocalServer Add(string path, Func<HttpListenerRequest, (int, byte[])> handler)
    {
        lock (_routes) _routes[path] = handler;
        return this;
    }

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            var path = ctx.Request.Url!.AbsolutePath;
            lock (Requests) Requests.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery);
            Func<HttpListenerRequest, (int, byte[])>? handler;
            lock (_routes) _routes.TryGetValue(path, out handler);
            var (status, body) = handler?.Invoke(ctx.Request) ?? (404, []);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = body.Length;
            try { await ctx.Response.OutputStream.WriteAsync(body); ctx.Response.Close(); }
            catch { }
        }
    }

    public void Dispose() => _listener.Close();
}
