using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Kiln.Core;

/// <summary>皮肤管理 —— 离线皮肤选择器和正版皮肤管理。</summary>
public static class Skins
{
    /// <summary>正版皮肤（和披风）管理的 Minecraft Services 接口。</summary>
    private const string Services = "https://api.minecraftservices.com/minecraft/profile";

    /// <summary>放离线皮肤的目录。所有实例共用。</summary>
    public static string Folder => Path.Combine(Paths.Support, "skins");

    /// <summary>把皮肤名解析成文件路径。</summary>
    public static string SkinPath(string name) => Path.Combine(Folder, name);

    /// <summary>确认文件是 64×64 / 64×32 的 PNG。
    /// 返回 Is64x32（旧版皮肤格式）。</summary>
    public static bool Validate(byte[] data)
    {
        // Checks only the first four signature bytes and that the header reaches byte 23, so a
        // truncated file with a valid header still passes.
        if (data.Length < 24 || data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71)
            throw new LauncherException(T.Invoke("皮肤需要是 PNG 图片", "A skin must be a PNG image"));
        // PNG stores the IHDR width and height big-endian at bytes 16–19 and 20–23, right after
        // the 8-byte signature and the chunk length and type; a 64×32 image gives 0x40 here and
        // 0x20 in byte 23.
        var width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
        var height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
        if (width != 64 || (height != 64 && height != 32))
            throw new LauncherException(T.Invoke($"皮肤尺寸需要是 64×64 或 64×32（当前 {width}×{height}）", $"A skin must be 64×64 or 64×32 (this one is {width}×{height})"));
        return height == 32;
    }

    /// <summary>Imports a skin from a PNG file. (Overload: by path.)</summary>
    public static string ImportSkin(string path) => ImportSkin(File.ReadAllBytes(path));

    /// <summary>Imports a skin by bytes and returns its file reference (a content
    /// hash with a .png extension).</summary>
    public static string ImportSkin(byte[] data)
    {
        Validate(data);
        // The name is the first 16 hex characters (64 bits) of the SHA-256 of the bytes, so
        // importing the same image twice reuses one file, and the library dedupes on this name.
        var name = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant()[..16] + ".png";
        Directory.CreateDirectory(Folder);
        File.WriteAllBytes(SkinPath(name), data);
        return name;
    }

    /// <summary>Fetches a player's current skin from their name, caching for a day.
    /// Returns the cached PNG path and whether the player uses the slim (Alex)
    /// model.</summary>
    public static async Task<(string Path, bool Slim)> Premium(string name)
    {
        var cache = Path.Combine(Paths.Cache, "skins");
        var png = Path.Combine(cache, "premium-" + name.ToLowerInvariant() + ".png");
        var meta = Path.Combine(cache, "premium-" + name.ToLowerInvariant() + ".slim");
        // The cache is fresh for 86400 seconds (one day) from the PNG's write time; the .slim
        // marker's presence alone carries the model, so it must be kept in step with the PNG.
        if (File.Exists(png) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(png)).TotalSeconds < 86400)
            return (png, File.Exists(meta));

        var (status, look) = await Net.request("https://api.mojang.com/users/profiles/minecraft/" + name, "GET");
        if (status != 200 || look["id"].String is not { } id)
            throw new LauncherException(T.Invoke("没有名为 " + name + " 的正版玩家", "There's no Minecraft player named " + name));
        var session = await Net.json("https://sessionserver.mojang.com/session/minecraft/profile/" + id);
        var textures = session["properties"].Array
            .FirstOrDefault(p => p["name"].String == "textures");
        Json doc;
        try
        {
            // properties.textures.value is a base64 blob over JSON.
            doc = Json.Parse(Convert.FromBase64String(textures["value"].String!));
        }
        catch
        {
            // A missing textures property, a null value or bad base64 all land here, so any of
            // them reads as "default skin".
            throw new LauncherException(T.Invoke(name + " 使用的是默认皮肤", name + " uses a default skin"));
        }
        var url = doc["textures"]["SKIN"]["url"].String;
        if (url is null)
            throw new LauncherException(T.Invoke(name + " 使用的是默认皮肤", name + " uses a default skin"));
        Directory.CreateDirectory(cache);
        // Texture URLs may come back as http; they are rewritten to https before download.
        var image = await Net.data([url.Replace("http://", "https://")]);
        File.WriteAllBytes(png, image);
        // And whether that player uses the slim (Alex) model.
        var slim = doc["textures"]["SKIN"]["metadata"]["model"].String == "slim";
        // The empty .slim file is the whole record of the slim model; deleting a stale one matters
        // because a player who switched to classic would otherwise still read as slim from cache.
        try { if (slim) File.WriteAllBytes(meta, Array.Empty<byte>()); else if (File.Exists(meta)) File.Delete(meta); }
        catch { /* non-fatal */ }
        return (png, slim);
    }

    // MARK: Skin library

    /// <summary>A skin saved to the library.</summary>
    public sealed class SavedSkin
    {
        [JsonPropertyName("file")] public string File { get; set; } = "";
        [JsonPropertyName("slim")] public bool Slim { get; set; }
        [JsonPropertyName("label")] public string Label { get; set; } = "";
        [JsonPropertyName("added")] [JsonConverter(typeof(LauncherSettings.SwiftDateConverter))] public DateTime Added { get; set; }
        [JsonIgnore] public string Id => File;
        [JsonIgnore] public string Url => SkinPath(File);
    }

    private static readonly System.Text.Json.JsonSerializerOptions LibraryOpts = new() { WriteIndented = true };

    private static string LibraryFile => Path.Combine(Folder, "library.json");

    /// <summary>The saved skins, dropping any whose file is gone. Oldest entries are
    /// not culled — the store keeps the most recent 60 on write.</summary>
    public static List<SavedSkin> Library()
    {
        try
        {
            if (File.Exists(LibraryFile))
            {
                var list = System.Text.Json.JsonSerializer.Deserialize<List<SavedSkin>>(File.ReadAllText(LibraryFile), LibraryOpts);
                // Entries whose PNG was deleted are filtered on read but are only dropped from the
                // file on the next write.
                return list?.Where(s => File.Exists(s.Url)).ToList() ?? new List<SavedSkin>();
            }
        }
        catch { /* a damaged library just reads as empty */ }
        return new List<SavedSkin>();
    }

    private static void WriteLibrary(List<SavedSkin> list)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(LibraryFile, System.Text.Json.JsonSerializer.Serialize(list, LibraryOpts));
        }
        catch { /* non-fatal: the library just doesn't persist this change */ }
    }

    /// <summary>Adds a skin to the library, deduplicated by file, most-recent first,
    /// capped at 60 entries.</summary>
    public static SavedSkin AddToLibrary(byte[] data, bool slim, string label)
    {
        var file = ImportSkin(data);
        // Dropping the existing entry for the same file before inserting moves a re-added skin to
        // the front with its new label and slim flag.
        var library = Library().Where(s => s.File != file).ToList();
        var skin = new SavedSkin { File = file, Slim = slim, Label = label, Added = DateTime.UtcNow };
        library.Insert(0, skin);
        // The cap is applied after inserting at index 0, so the 61st and older entries fall off
        // the end.
        WriteLibrary(library.Take(60).ToList());
        return skin;
    }

    /// <summary>Removes a skin from the library (the PNG file stays on disk).</summary>
    public static void RemoveFromLibrary(SavedSkin skin) =>
        WriteLibrary(Library().Where(s => s.File != skin.File).ToList());

    // MARK: Minecraft profile — skins and capes

    /// <summary>A cape from a player's Minecraft profile.</summary>
    public sealed record Cape(string Id, string Alias, string Url, bool Active);

    /// <summary>A player's Minecraft profile: active skin and capes.</summary>
    public sealed record MinecraftProfile(string? SkinUrl, bool Slim, IReadOnlyList<Cape> Capes);

    /// <summary>Reads the active skin and capes from a player's Minecraft profile.</summary>
    public static async Task<MinecraftProfile> Profile(string token)
    {
        var (status, doc) = await Net.request(Services, "GET", headers: new Dictionary<string, string> { ["Authorization"] = "Bearer " + token });
        if (status != 200)
            throw new LauncherException(T.Invoke($"无法读取玩家档案（HTTP {status}）", $"Couldn't read the player profile (HTTP {status})"));
        // If no skin is ACTIVE, skin is null-like and both the URL and the slim flag read from it
        // come back empty.
        var skin = doc["skins"].Array.FirstOrDefault(s => s["state"].String == "ACTIVE");
        var capes = new List<Cape>();
        foreach (var c in doc["capes"].Array)
        {
            // Capes without an id are skipped; a missing alias falls back to the id so there is
            // always something to show.
            if (c["id"].String is { } id)
                capes.Add(new Cape(id, c["alias"].String ?? id, c["url"].String ?? "", c["state"].String == "ACTIVE"));
        }
        // Variant is compared case-insensitively; anything but SLIM counts as classic.
        var variant = skin["variant"].String?.ToUpperInvariant();
        return new MinecraftProfile(skin["url"].String, variant == "SLIM", capes);
    }

    /// <summary>Uploads a skin and makes it active.</summary>
    public static async Task Upload(string token, string skin, bool slim)
    {
        var data = await File.ReadAllBytesAsync(skin);
        // Validating locally fails fast with a size message instead of an HTTP error from the
        // service.
        Validate(data);
        // A random GUID boundary keeps the delimiter from appearing inside the PNG bytes.
        var boundary = "kiln-" + Guid.NewGuid().ToString("N");
        using var body = new MemoryStream();
        {
            void Write(string s) => body.Write(Encoding.UTF8.GetBytes(s));
            // The variant part comes before the file part; each part starts with "--boundary" and
            // the body ends with "--boundary--".
            Write($"--{boundary}\r\nContent-Disposition: form-data; name=\"variant\"\r\n\r\n{(slim ? "slim" : "classic")}\r\n");
            Write($"--{boundary}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"skin.png\"\r\nContent-Type: image/png\r\n\r\n");
            // Raw PNG bytes go in unencoded, which is why the body is built in a MemoryStream
            // rather than as a string.
            body.Write(data);
            Write($"\r\n--{boundary}--\r\n");
        }
        var (status, doc) = await Net.request(
            "https://api.minecraftservices.com/minecraft/profile/skins", "POST",
            body.ToArray(), "multipart/form-data; boundary=" + boundary,
            new Dictionary<string, string> { ["Authorization"] = "Bearer " + token });
        // The service's errorMessage is preferred; the HTTP status is shown only when it sends
        // none.
        if (status != 200)
            throw new LauncherException(T.Invoke("上传皮肤失败：", "Couldn't upload the skin: ") + (doc["errorMessage"].String ?? $"HTTP {status}"));
    }

    /// <summary>Resets the active skin to the default for the account.</summary>
    public static async Task Reset(string token)
    {
        var status = (await Net.request(
            Services + "/skins/active", "DELETE",
            headers: new Dictionary<string, string> { ["Authorization"] = "Bearer " + token })).Status;
        // Both 200 and 204 count as success for DELETE and PUT here.
        if (status != 200 && status != 204)
            throw new LauncherException($"HTTP {status}");
    }

    /// <summary>Shows a chosen cape, or hides the cape when id is null.</summary>
    public static async Task SetCape(string token, string? id)
    {
        int status;
        if (id is not null)
        {
            // The body is a compact JSON object {"capeId": id}.
            var body = Json.From(new Dictionary<string, Json> { ["capeId"] = Json.Of(id) }).Data(pretty: false);
            status = (await Net.request(
                Services + "/capes/active", "PUT", body, "application/json",
                new Dictionary<string, string> { ["Authorization"] = "Bearer " + token })).Status;
        }
        else
            status = (await Net.request(
                Services + "/capes/active", "DELETE",
                headers: new Dictionary<string, string> { ["Authorization"] = "Bearer " + token })).Status;
        if (status != 200 && status != 204)
            throw new LauncherException($"HTTP {status}");
    }
}
