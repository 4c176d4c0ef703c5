/*
 * Wraps one shared HttpClient for fetching launcher metadata and files, with optional mirror
 * rewriting and retries. Candidates turns an official URL into an ordered list of official and
 * mirror URLs, following the download-source setting. data walks that list and returns the first
 * successful body, repeating the whole list after transient failures; json parses that body.
 * request is the single-URL path for calls with a method and body, and returns the status with
 * whatever JSON came back. IsTransient decides retries for both paths.
 */
using System.Net;
using System.Net.Http;
using Microsoft.Win32;

namespace Kiln.Core;

/// <summary>
/// HTTP layer with optional BMCLAPI mirror candidates.
/// </summary>
public static class Net
{
    public static readonly string UserAgent = $"{AppInfo.ShortName}/{AppInfo.Version} (+https://github.com/Ixletra/{AppInfo.ShortName}-Windows)";

    /// <summary>
    /// Process-wide client with up to 16 concurrent connections per host. The two-minute pooled
    /// lifetime forces periodic reconnection, so DNS changes are picked up.
    /// </summary>
    public static readonly HttpClient Session = CreateSession(16);

    internal static HttpClient CreateSession(int maxConnectionsPerHost) => new(new SocketsHttpHandler
    {
        MaxConnectionsPerServer = maxConnectionsPerHost,
        ConnectTimeout = TimeSpan.FromSeconds(20),
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
        AutomaticDecompression = DecompressionMethods.All,
    });

    private const string Bmclapi = "https://bmclapi2.bangbang93.com/";

    /// <summary>
    /// Prefix rewrite table, checked in order. Matched as
    /// <c>source prefix → target prefix</c>; unmatched URLs make <see cref="Mirror"/>
    /// return <c>null</c>.
    /// </summary>
    private static readonly (string Source, string Target)[] MirrorRules =
    [
        ("https://piston-meta.mojang.com/", Bmclapi),
        ("https://launchermeta.mojang.com/", Bmclapi),
        ("https://piston-data.mojang.com/", Bmclapi),
        ("https://launcher.mojang.com/", Bmclapi),
        ("https://libraries.minecraft.net/", Bmclapi + "maven/"),
        ("https://resources.download.minecraft.net/", Bmclapi + "assets/"),
        ("https://maven.fabricmc.net/", Bmclapi + "maven/"),
        ("https://meta.fabricmc.net/", Bmclapi + "fabric-meta/"),
        ("https://maven.quiltmc.org/repository/release/", Bmclapi + "maven/"),
        ("https://meta.quiltmc.org/", Bmclapi + "quilt-meta/"),
        ("https://maven.minecraftforge.net/", Bmclapi + "maven/"),
        ("https://maven.neoforged.net/releases/", Bmclapi + "maven/"),
    ];

    /// <summary>
    /// Maps an official URL to its China-mainland mirror, or null when there is
    /// none.
    /// </summary>
    public static string? Mirror(string url)
    {
        // The first matching prefix wins. A URL under a listed source prefix keeps its remaining
        // path, so source + "org/x.jar" becomes target + "org/x.jar".
        foreach (var (source, target) in MirrorRules)
        {
            // Ordinal comparison is case-sensitive, so a URL that differs only in host casing gets
            // no mirror.
            if (url.StartsWith(source, StringComparison.Ordinal))
                return target + url[source.Length..];
        }
        return null;
    }

    /// <summary>
    /// The URLs to try for <paramref name="url"/>, in order: the mirror first when the
    /// source setting for <paramref name="kind"/> prefers it, otherwise the official URL first.
    /// </summary>
    public static IReadOnlyList<string> Candidates(string url, Kind kind)
    {
        var mirror = Mirror(url);
        // With no mirror the list holds just the URL, so data makes one attempt per round.
        if (mirror is null) return new[] { url };
        var source = kind == Kind.VersionList
            ? LauncherSettings.Shared.VersionListSource
            : LauncherSettings.Shared.FileSource;
        // Any setting other than MirrorFirst puts the official URL first and keeps the mirror as the
        // fallback.
        if (source != DownloadSource.MirrorFirst) return new[] { url, mirror };
        return new[] { mirror, url };
    }

    /// <summary>
    /// Fetches the first of <paramref name="urls"/> that answers successfully. Transient
    /// failures retry the whole list, up to three rounds.
    /// </summary>
    public static async Task<byte[]> data(
        IReadOnlyList<string> urls, double? timeout = null,
        IReadOnlyDictionary<string, string>? headers = null, bool fresh = false,
        CancellationToken ct = default)
    {
        Exception lastError = new LauncherException("No URL");
        var firstTimeout = timeout;
        // The short first deadline applies only when a fallback exists, so a slow first server
        // hands over quickly to the next candidate.
        if (firstTimeout is null && urls.Count > 1
            && LauncherSettings.Shared.VersionListSource == DownloadSource.OfficialSlowFallback)
            firstTimeout = 8;

        for (var retry = 0; retry < 3; retry++)
        {
            for (var i = 0; i < urls.Count; i++)
            {
                var url = urls[i];
                // Unparseable URLs are skipped without touching lastError; if every URL is
                // invalid, the initial "No URL" error is thrown.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) continue;
                try
                {
                    // Only the first URL uses firstTimeout; every later one gets 20 seconds. With
                    // no timeout given, two URLs and slow-fallback mode, the deadlines are 8 s and
                    // then 20 s.
                    var seconds = i == 0 && firstTimeout.HasValue ? firstTimeout.Value : 20;
                    // Linked to ct, so either the caller or the per-attempt deadline cancels the
                    // request.
                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeoutCts.CancelAfter(TimeSpan.FromSeconds(seconds));

                    using var req = new HttpRequestMessage(HttpMethod.Get, u);
                    req.Headers.UserAgent.ParseAdd(UserAgent);
                    req.Headers.TryAddWithoutValidation("Accept", "application/json, */*");
                    // NoHeaders stands in for null so that the loop needs no separate branch.
                    foreach (var (key, value) in headers ?? NoHeaders)
                        req.Headers.TryAddWithoutValidation(key, value);

                    using var resp = await Session.SendAsync(
                        req, HttpCompletionOption.ResponseContentRead, timeoutCts.Token);
                    if (!resp.IsSuccessStatusCode)
                        throw new HttpRequestException($"HTTP {(int)resp.StatusCode}: {url}", null, resp.StatusCode);
                    return await resp.Content.ReadAsByteArrayAsync(timeoutCts.Token);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception e)
                {
                    // Caller cancellation is rethrown just above. A deadline hit from timeoutCts
                    // lands here as TaskCanceledException, which IsTransient treats as retryable.
                    Log.log($"[Net] 请求失败 {url}：{e.Friendly()}");
                    lastError = e;
                }
            }
            // Only the error from the last URL tried decides the retry. Round 0 waits 250 ms,
            // round 1 waits 500 ms and round 2 never waits, so the list runs at most three times.
            if (!IsTransient(lastError) || retry == 2) break;
            await Task.Delay(TimeSpan.FromMilliseconds(250 * (retry + 1)), ct);
        }
        // Holds the failure of the last URL attempted in the final round.
        throw lastError;
    }

    /// <summary>
    /// Fetches <paramref name="url"/> (with its mirror candidates for <paramref name="kind"/>)
    /// and parses it as JSON.
    /// </summary>
    public static Task<Json> json(string url, Kind kind = Kind.VersionList, CancellationToken ct = default)
        => json(Candidates(url, kind), ct);

    public static async Task<Json> json(IReadOnlyList<string> urls, CancellationToken ct = default)
        => Json.Parse(await data(urls, ct: ct));

    /// <summary>Sends a request; returns the HTTP status code and the parsed JSON body.</summary>
    public static async Task<(int Status, Json Body)> request(
        string url, string method = "POST", byte[]? body = null,
        string? contentType = null, IReadOnlyDictionary<string, string>? headers = null,
        CancellationToken ct = default)
    {
        // A LauncherException, so Friendly shows its message unchanged.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u))
            throw new LauncherException($"Bad URL {url}");

        var attempt = 0;
        while (true)
        {
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(30));

                using var req = NewRequest(method, u, body, contentType, headers);
                using var resp = await Session.SendAsync(
                    req, HttpCompletionOption.ResponseContentRead, timeoutCts.Token);
                var code = (int)resp.StatusCode;
                // Error statuses are returned to the caller rather than thrown, so a 503 reply is
                // handed back without a retry; only exceptions reach the retry logic below.
                if (code >= 400) Log.log($"[Net] {method} {u.Host} → HTTP {code}");
                var content = await resp.Content.ReadAsByteArrayAsync(timeoutCts.Token);
                // A body that TryParse can't read becomes Json.Null, so callers still get the
                // status code for empty or non-JSON replies.
                return (code, Json.TryParse(content) ?? Json.Null);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                attempt++;
                Log.log($"[Net] {method} {u.Host} 失败（第 {attempt} 次）：{e.Friendly()}");
                // A non-transient error rethrows on its first occurrence. Transient errors allow
                // four attempts in total, with pauses of 500, 1000 and 1500 ms between them.
                if (attempt >= 4 || !IsTransient(e)) throw;
                await Task.Delay(TimeSpan.FromMilliseconds(attempt * 500), ct);
            }
        }
    }

    /// <summary>
    /// True when the current user has a system proxy enabled. <see cref="Session"/>
    /// honours this via <see cref="HttpClient.DefaultProxy"/>.
    /// </summary>
    public static bool SystemProxyEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
                // Only an integer value of exactly 1 counts; a missing key, another value type or
                // a registry error gives false.
                return key?.GetValue("ProxyEnable") is int v && v == 1;
            }
            catch { return false; }
        }
    }

    /// <summary>Networking trouble worth retrying rather than surfacing.</summary>
    public static bool IsTransient(Exception error) => error switch
    {
        HttpRequestException { StatusCode: null } => true,
        HttpRequestException { StatusCode: HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
            or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout } => true,
        HttpRequestException { InnerException: System.Net.Sockets.SocketException or TimeoutException } => true,
        TaskCanceledException => true, // HttpClient's own timeout
        _ => false,
    };

    public static byte[] formBody(IReadOnlyDictionary<string, string> items)
    {
        // Only values are percent-escaped and keys are joined as given; {a: "x y"} gives
        // "a=x%20y".
        var s = string.Join("&", items.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
        return System.Text.Encoding.UTF8.GetBytes(s);
    }

    /// <summary>
    /// Chooses which setting Candidates reads: VersionList reads VersionListSource, and any other
    /// value reads FileSource.
    /// </summary>
    public enum Kind { VersionList, File }

    private static readonly IReadOnlyDictionary<string, string> NoHeaders = new Dictionary<string, string>();

    private static HttpRequestMessage NewRequest(
        string method, Uri u, byte[]? body, string? contentType, IReadOnlyDictionary<string, string>? headers)
    {
        var req = new HttpRequestMessage(new HttpMethod(method), u);
        req.Headers.UserAgent.ParseAdd(UserAgent);
        // Content headers live on HttpContent, so a contentType passed without a body is dropped
        // at the check below.
        if (body is not null) req.Content = new ByteArrayContent(body);
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        if (contentType is not null && req.Content is not null)
            req.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        // Caller headers are added after the defaults, so a caller's Accept is appended as another
        // value rather than replacing application/json.
        foreach (var (key, value) in headers ?? NoHeaders)
            req.Headers.TryAddWithoutValidation(key, value);
        return req;
    }
}
