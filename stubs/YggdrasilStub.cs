// Stand-in for a third-party Yggdrasil (authlib-injector) sign-in server, for tests only.
// It answers on 127.0.0.1 the calls Kiln.Core makes (Yggdrasil.cs, AccountStore.cs): the landing
// page's API location header, the API root's metadata, and authserver/authenticate, validate and
// refresh, from the accounts a test registers. It keeps no passwords beyond the test and is not an
// authentication server: no signing, no sessions for the game, no persistence.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Kiln.Stubs;

public sealed class YggdrasilStub : IDisposable
{
    sealed record User(string Password, List<(string Id, string Name)> Profiles);
    sealed class Token { public required string Client; public required string User; public string? Profile; public bool Valid = true; }

    readonly HttpListener _listener = new();
    readonly Dictionary<string, User> _users = new();
    readonly Dictionary<string, Token> _tokens = new();
    readonly object _gate = new();

    /// <summary>The landing address; its answer points at <see cref="ApiRoot"/>.</summary>
    public string Root { get; }
    public string ApiRoot => Root + "/api/yggdrasil";
    public string ServerName { get; set; } = "Stub Yggdrasil";
    /// <summary>"METHOD path" of every call, in order.</summary>
    public List<string> Calls { get; } = [];

    public YggdrasilStub()
    {
        Root = Kiln.Core.Tests.LocalServer.Listen(_listener);
        _ = Task.Run(Serve);
    }

    public void Register(string username, string password, params (string Id, string Name)[] profiles)
    {
        lock (_gate) _users[username] = new User(password, [.. profiles]);
    }

    /// <summary>The token stops validating but can still be refreshed.</summary>
    public void Expire(string accessToken) { lock (_gate) _tokens[accessToken].Valid = false; }
    /// <summary>The token is forgotten: validate and refresh both refuse it.</summary>
    public void Revoke(string accessToken) { lock (_gate) _tokens.Remove(accessToken); }
    public void RenameProfile(string id, string name)
    {
        lock (_gate)
            foreach (var u in _users.Values)
                for (var i = 0; i < u.Profiles.Count; i++)
                    if (u.Profiles[i].Id == id) u.Profiles[i] = (id, name);
    }

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            var path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
            lock (_gate) Calls.Add(ctx.Request.HttpMethod + " " + path);
            JsonObject? body = null;
            if (ctx.Request.HasEntityBody)
                try { body = JsonNode.Parse(ctx.Request.InputStream) as JsonObject; } catch { }
            int status; JsonNode? answer;
            lock (_gate) (status, answer) = Answer(ctx, path, body ?? []);
            var bytes = answer is null ? [] : Encoding.UTF8.GetBytes(answer.ToJsonString());
            ctx.Response.StatusCode = status;
            if (answer is not null) ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            try { await ctx.Response.OutputStream.WriteAsync(bytes); ctx.Response.Close(); } catch { }
        }
    }

    (int, JsonNode?) Answer(HttpListenerContext ctx, string path, JsonObject body)
    {
        var api = "/api/yggdrasil";
        if (path == "")
        {
            ctx.Response.AddHeader("X-Authlib-Injector-API-Location", ApiRoot + "/");
            return (200, null);
        }
        if (path == api)
            return (200, new JsonObject
            {
                ["meta"] = new JsonObject { ["serverName"] = ServerName, ["implementationName"] = "stub" },
                ["skinDomains"] = new JsonArray("127.0.0.1"),
            });
        switch (path[api.Length..])
        {
            case "/authserver/authenticate":
            {
                var name = (string?)body["username"] ?? "";
                if (!_users.TryGetValue(name, out var user) || user.Password != (string?)body["password"])
                    return Forbidden("Invalid credentials. Invalid username or password.");
                var client = (string?)body["clientToken"] ?? Guid.NewGuid().ToString("N");
                var token = new Token { Client = client, User = name, Profile = user.Profiles.Count == 1 ? user.Profiles[0].Id : null };
                var access = Issue(token);
                var answer = new JsonObject
                {
                    ["accessToken"] = access, ["clientToken"] = client,
                    ["availableProfiles"] = new JsonArray([.. user.Profiles.Select(Profile)]),
                };
                if (token.Profile is { } bound) answer["selectedProfile"] = Profile(user.Profiles.First(p => p.Id == bound));
                return (200, answer);
            }
            case "/authserver/validate":
                return Known(body) is { Valid: true } ? (204, null) : Forbidden("Invalid token.");
            case "/authserver/refresh":
            {
                if (Known(body) is not { } token) return Forbidden("Invalid token.");
                _tokens.Remove((string)body["accessToken"]!);
                var user = _users[token.User];
                // Unlike the Yggdrasil server specification used by authlib-injector, this stub
                // rebinds a token that is already bound to a profile and silently ignores a
                // profile the user doesn't own. The specification refuses the first with
                // IllegalArgumentException and the second with ForbiddenOperationException.
                if ((string?)body["selectedProfile"]?["id"] is { } wanted && user.Profiles.Any(p => p.Id == wanted))
                    token.Profile = wanted;
                token.Valid = true;
                var answer = new JsonObject { ["accessToken"] = Issue(token), ["clientToken"] = token.Client };
                if (token.Profile is { } bound) answer["selectedProfile"] = Profile(user.Profiles.First(p => p.Id == bound));
                return (200, answer);
            }
        }
        return (404, null);
    }

    Token? Known(JsonObject body)
    {
        // A client token, when sent, has to be the one the access token was issued to.
        if ((string?)body["accessToken"] is not { } access || !_tokens.TryGetValue(access, out var token)) return null;
        return (string?)body["clientToken"] is { } client && client != token.Client ? null : token;
    }

    string Issue(Token token)
    {
        var access = Guid.NewGuid().ToString("N");
        _tokens[access] = token;
        return access;
    }

    static JsonObject Profile((string Id, string Name) p) => new() { ["id"] = p.Id, ["name"] = p.Name };

    static (int, JsonNode?) Forbidden(string message) =>
        (403, new JsonObject { ["error"] = "ForbiddenOperationException", ["errorMessage"] = message });

    public void Dispose() => _listener.Close();
}
