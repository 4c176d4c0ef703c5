using System.Net.Http;

namespace Kiln.Core;

/// <summary>
/// Yggdrasil protocol, for letting authlib-injector sign acting as a given account. Unlike
/// Microsoft's login the password goes straight to the chosen server, and only the access token
/// it hands back is kept.
/// </summary>
public static class Yggdrasil
{
    /// <summary>The servers offered in picking a server.</summary>
    public static readonly (string Name, string Url)[] Presets =
    {
        ("LittleSkin", "https://littleskin.cn/api/yggdrasil"),
    };

    public sealed record Profile(string Id, string Name);

    /// <summary>What a successful sign-in leaves us with. The access token is the saved one a server has sessions under.</summary>
    public sealed record Session(string AccessToken, string ClientToken, IReadOnlyList<Profile> Profiles, Profile? Selected);

    /// <summary>
    /// Reads an address and confirms it is an authlib-injector server, before the user gets as far
    /// as typing into it. The API root is whatever metadata can be fetched from, which may not be
    /// the address that came in, and the metadata is returned along so nothing has to be fetched
    /// twice.
    /// </summary>
    public static async Task<(string Root, Json Meta)> Resolve(string input)
    {
        string url = input.Trim();
        if (!url.ToLowerInvariant().StartsWith("http")) url = "https://" + url;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var u))
            throw new LauncherException(T.Invoke("地址无效", "Invalid address"));

        // The API location header can point at a plain-http address: take it only when it
        // doesn't downgrade a connection the user reached over https.
        // Anything in the header that fails to parse as an absolute URI just keeps u as it is.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, u);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Only headers are read, so a large landing page is never downloaded just to find the
            // location header.
            using var head = await Net.Session.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (head.Headers.TryGetValues("X-Authlib-Injector-API-Location", out var values)
                && values.FirstOrDefault() is { } loc
                && Uri.TryCreate(loc, UriKind.Absolute, out var apiLoc)
                && !(u.Scheme == "https" && apiLoc.Scheme == "http"))
                u = apiLoc;
        }
        catch { /* no location to follow */ }

        // Trailing slashes are dropped so the endpoint paths appended later never produce "//".
        string root = u.AbsoluteUri.TrimEnd('/');
        var meta = await Net.json(new[] { root });
        // Either key is enough to accept the answer as server metadata; a page with neither is
        // refused before any password is sent.
        if (!meta["meta"].Exists && !meta["skinDomains"].Exists)
            throw new LauncherException(T.Invoke("这个地址不是 authlib-injector 认证服务器", "This address isn't an authlib-injector authentication server"));
        return (root, meta);
    }

    /// <summary>The server's own name as it'd put it, or its host when it gives none.</summary>
    public static string ServerName(Json meta, string root) =>
        meta["meta"]["serverName"].String ?? (Uri.TryCreate(root, UriKind.Absolute, out var u) ? u.Host : root);

    /// <summary>POSTs a JSON body, with its answer left unmapped for Check to read the error of.</summary>
    static Task<(int, Json)> Post(string url, Json body) =>
        Net.request(url, "POST", body.Data(), "application/json");

    /// <summary>HTTP errors of the spec carry errorMessage; a ForbiddenOperationException there is wrong credentials or an expired session.</summary>
    static void Check(int code, Json j)
    {
        if (code >= 200 && code < 300) return;
        // The message falls back from errorMessage to error to the bare status, e.g. "HTTP 502"
        // for a proxy error with no JSON body.
        string msg = j["errorMessage"].String ?? j["error"].String ?? $"HTTP {code}";
        if (j["error"].String == "ForbiddenOperationException")
            throw new LauncherException(T.Invoke("账号或密码错误，或登录已失效：" + msg, "Wrong email or password, or the session expired: " + msg));
        throw new LauncherException(msg);
    }

    static List<Profile> ParseProfiles(Json j)
    {
        var list = new List<Profile>();
        // Entries missing an id or a name are skipped rather than failing the whole sign-in.
        foreach (var p in j.Array)
            if (p["id"].String is { } id && p["name"].String is { } name)
                list.Add(new Profile(id, name));
        return list;
    }

    /// <summary>
    /// Signs in, through whichever server the address turned out to be. requestUser is false for
    /// not being handed the account's own properties to go with, which these servers offer and
    /// which nothing here needs.
    /// Throws if the password was wrong.
    /// </summary>
    public static async Task<Session> Authenticate(string root, string username, string password)
    {
        var body = Json.From(new Dictionary<string, Json>
        {
            ["agent"] = Json.From(new Dictionary<string, Json>
            {
                ["name"] = Json.Of("Minecraft"),
                ["version"] = Json.Of(1.0),
            }),
            ["username"] = Json.Of(username),
            ["password"] = Json.Of(password),
            ["clientToken"] = Json.Of(Guid.NewGuid().ToString("N")),
            ["requestUser"] = Json.Of(false),
        });
        var (code, j) = await Post(root + "/authserver/authenticate", body);
        Check(code, j);

        if (j["accessToken"].String is not { } token)
            throw new LauncherException(T.Invoke("登录失败", "Sign-in failed"));
        var profiles = ParseProfiles(j["availableProfiles"]);
        // selectedProfile may be absent when the account has several profiles, leaving Selected
        // null for the caller to choose from Profiles.
        Profile? selected = j["selectedProfile"]["id"].String is { } id
            ? new Profile(id, j["selectedProfile"]["name"].String ?? "")
            : null;
        return new Session(token, j["clientToken"].String ?? "", profiles, selected);
    }

    /// <summary>
    /// Exchanges a saved access token for a fresh one. Throws when the server no longer knows it,
    /// the clear case to sign in again; ordinary trouble (no network, a wedged server) throws too,
    /// which callers have to tell apart.
    /// </summary>
    public static async Task<Session> Refresh(string root, string accessToken, string clientToken, Profile? select = null)
    {
        // Kept as a mutable dictionary so selectedProfile can be added conditionally before
        // wrapping.
        var body = new Dictionary<string, Json>
        {
            ["accessToken"] = Json.Of(accessToken),
            ["clientToken"] = Json.Of(clientToken),
            ["requestUser"] = Json.Of(false),
        };
        // selectedProfile is sent only when a given profile is asked for.
        if (select is { } p) body["selectedProfile"] = Json.From(new Dictionary<string, Json>
        {
            ["id"] = Json.Of(p.Id), ["name"] = Json.Of(p.Name),
        });
        var (code, j) = await Post(root + "/authserver/refresh", Json.From(body));
        Check(code, j);
        if (j["accessToken"].String is not { } token)
            throw new LauncherException(T.Invoke("登录失败", "Sign-in failed"));
        // Refresh answers carry no profile list, so Profiles is always empty here; the selected
        // profile falls back to the one asked for.
        return new Session(token, j["clientToken"].String ?? clientToken,
            Array.Empty<Profile>(), j["selectedProfile"]["id"].String is { } id ? new Profile(id, j["selectedProfile"]["name"].String ?? "") : select);
    }

    /// <summary>
    /// Probes a saved access token. Only a 204 or 200 counts as confirmed; any other answer, and
    /// an outright transport failure, count as not confirmed.
    /// </summary>
    public static async Task<bool> Validate(string root, string accessToken, string clientToken)
    {
        var body = Json.From(new Dictionary<string, Json>
        {
            ["accessToken"] = Json.Of(accessToken),
            ["clientToken"] = Json.Of(clientToken),
        });
        try
        {
            // Only the status is read; validate normally answers 204 with no body.
            int code = (await Post(root + "/authserver/validate", body)).Item1;
            return code == 204 || code == 200;
        }
        catch { return false; }
    }
}
