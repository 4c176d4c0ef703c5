using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Kiln.Core;

/// <summary>
/// A small Yggdrasil server on 127.0.0.1 that only knows the offline players registered with it,
/// so authlib-injector can show their skins in game. It answers the root's metadata, the session
/// profile with a signed textures property and the skin PNGs.
/// </summary>
public sealed class SkinServer
{
    public static SkinServer Shared { get; } = new();

    /// <summary><paramref name="Hash"/> is the SHA-256 of the skin file, which names it in its URL.</summary>
    sealed record Player(string Uuid, string Name, string? File, string? Hash, bool Slim);

    readonly object _gate = new();
    readonly Dictionary<string, Player> _players = [];
    // The game checks each textures property against the public key in the metadata, so the key
    // only has to live as long as the launcher.
    readonly RSA _key = RSA.Create(2048);
    TcpListener? _listener;
    string _root = "";

    /// <summary>The root's metadata; null until <see cref="Start"/>.</summary>
    public Json? Metadata { get; private set; }

    /// <summary>Starts listening once and returns the root address handed to authlib-injector.</summary>
    public string Start()
    {
        lock (_gate)
        {
            if (_listener != null) return _root;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _listener = listener;
            _root = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            Metadata = Json.From(new Dictionary<string, Json>
            {
                ["meta"] = Json.From(new Dictionary<string, Json>
                {
                    ["serverName"] = Json.Of(AppInfo.ShortName),
                    ["implementationName"] = Json.Of(AppInfo.ShortName),
                    ["implementationVersion"] = Json.Of(AppInfo.Version),
                }),
                ["skinDomains"] = Json.From([Json.Of("127.0.0.1")]),
                ["signaturePublickey"] = Json.Of(_key.ExportSubjectPublicKeyInfoPem()),
            });
            _ = Task.Run(() => Accept(listener));
            return _root;
        }
    }

    /// <summary>Adds or replaces an offline player; <paramref name="file"/> is the skin PNG, or null for the default skin.</summary>
    public void Register(string uuid, string name, string? file, bool slim)
    {
        var hash = file != null ? Hash.Sha256File(file) : null;
        lock (_gate) _players[Plain(uuid)] = new Player(uuid, name, hash == null ? null : file, hash, slim);
    }

    async Task Accept(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }

            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try
                    {
                        await Serve(client.GetStream()).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Log.log("[Skin] " + e.Message);
                    }
                }
            });
        }
    }

    /// <summary>Reads one HTTP request and answers it; the connection is closed after each answer.</summary>
    async Task Serve(NetworkStream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        // The head ends at the first empty line.
        while (head.Count < 4 || head[^4] != '\r' || head[^3] != '\n' || head[^2] != '\r' || head[^1] != '\n')
        {
            if (await stream.ReadAsync(one).ConfigureAwait(false) == 0 || head.Count > 16384) return;
            head.Add(one[0]);
        }

        var requestLine = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n")[0].Split(' ');
        if (requestLine.Length < 2) return;

        var (status, type, content) = Answer(requestLine[0], requestLine[1].Split('?')[0]);
        var header = $"HTTP/1.1 {status} {(status == 200 ? "OK" : status == 204 ? "No Content" : "Not Found")}\r\n" +
                     $"Content-Type: {type}\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header)).ConfigureAwait(false);
        await stream.WriteAsync(content).ConfigureAwait(false);
    }

    (int Status, string Type, byte[] Content) Answer(string method, string path)
    {
        const string json = "application/json; charset=utf-8";
        (int, string, byte[]) NotFound() => (404, json, []);
        Player? Find(string uuid)
        {
            lock (_gate) return _players.GetValueOrDefault(Plain(uuid));
        }

        var parts = path.Trim('/').Split('/');
        if (method == "GET" && path == "/" && Metadata is { } meta)
            return (200, json, meta.Data(pretty: false));
        // authlib-injector strips the root and asks as Mojang's session server is asked.
        if (method == "GET" && parts is ["sessionserver", "session", "minecraft", "profile", var id])
            return Find(id) is { } player ? (200, json, Profile(player).Data(pretty: false)) : (204, json, []);
        if (method == "GET" && parts is ["textures", var hash])
        {
            Player? owner;
            lock (_gate) owner = _players.Values.FirstOrDefault(p => p.Hash == hash);
            if (owner is { File: { } file } && File.Exists(file))
                return (200, "image/png", File.ReadAllBytes(file));
        }

        return NotFound();
    }

    static string Plain(string uuid) => uuid.Replace("-", "").ToLowerInvariant();

    /// <summary>The profile with its textures property, signed with the key the metadata publishes.</summary>
    Json Profile(Player player)
    {
        var textures = new Dictionary<string, Json>();
        if (player.Hash is { } hash)
        {
            var skin = new Dictionary<string, Json>
            {
                // The game caches textures by the last part of the URL, so it names the file's
                // content and a changed skin is fetched again.
                ["url"] = Json.Of(_root + "textures/" + hash),
            };
            if (player.Slim)
                skin["metadata"] = Json.From(new Dictionary<string, Json> { ["model"] = Json.Of("slim") });
            textures["SKIN"] = Json.From(skin);
        }

        var value = Convert.ToBase64String(Json.From(new Dictionary<string, Json>
        {
            ["timestamp"] = Json.Of(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
            ["profileId"] = Json.Of(Plain(player.Uuid)),
            ["profileName"] = Json.Of(player.Name),
            ["textures"] = Json.From(textures),
        }).Data(pretty: false));
        var signature = Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(value), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        return Json.From(new Dictionary<string, Json>
        {
            ["id"] = Json.Of(Plain(player.Uuid)),
            ["name"] = Json.Of(player.Name),
            ["properties"] = Json.From([Json.From(new Dictionary<string, Json>
            {
                ["name"] = Json.Of("textures"),
                ["value"] = Json.Of(value),
                ["signature"] = Json.Of(signature),
            })]),
        });
    }
}
