using System.Globalization;

namespace Kiln.Core;

/// <summary>
/// The bits of <c>api.minecraftservices.com</c> that let a signed-in player manage their own Java Edition account from
/// Kiln: their name history and whether they can still change it, which games they own, and their
/// online-play standing (multiplayer bans). Everything here is about the person signed in.
/// </summary>
public static class MinecraftServices
{
    private const string Root = "https://api.minecraftservices.com";

    /// <summary>
    /// Every request sends the signed-in player's token as a Bearer credential. The caller must
    /// pass a current token, because a rejected one surfaces as a non-200 status.
    /// </summary>
    private static Task<(int Status, Json Body)> Get(string path, string token) =>
        Net.request(Root + path, "GET", null, null, new Dictionary<string, string> { ["Authorization"] = "Bearer " + token });

    /// <summary>
    /// Empty or unparseable text gives null instead of throwing. Offsets are normalised to UTC, so
    /// "2024-01-01T02:00:00+02:00" becomes midnight UTC.
    /// </summary>
    private static DateTime? Date(string? s) =>
        string.IsNullOrEmpty(s) ? null :
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.UtcDateTime : null;

    /// <summary>When the player last changed their name, and whether they're allowed to again.</summary>
    public sealed record NameChange(DateTime? ChangedAt, bool Allowed)
    {
        /// <summary>The service enforces 30 days between changes.</summary>
        public DateTime? NextChange => ChangedAt?.AddDays(30);
    }

    /// <summary>When the name was last changed and whether another change is allowed.</summary>
    public static async Task<NameChange> GetNameChange(string token)
    {
        var (s, j) = await Get("/minecraft/profile/namechange", token);
        if (s != 200) throw new LauncherException(T.Invoke("无法读取改名信息（HTTP " + s + "）", "Couldn't read name change info (HTTP " + s + ")"));
        // An account that never changed its name has no changedAt, so creation time stands in and
        // NextChange then counts 30 days from creation. A missing nameChangeAllowed is read as not
        // allowed.
        return new NameChange(Date(j["changedAt"].String) ?? Date(j["createdAt"].String), j["nameChangeAllowed"].Bool ?? false);
    }

    /// <summary>The outcome of a name-availability lookup.</summary>
    public enum NameStatus { Available, Taken, NotAllowed }

    /// <summary>Whether a name is free, taken by someone else, or not usable at all (a reserved or banned word).</summary>
    public static async Task<NameStatus> NameStatusOf(string name, string token)
    {
        var (s, j) = await Get("/minecraft/profile/name/" + name + "/available", token);
        if (s != 200) throw new LauncherException("HTTP " + s);
        // Any other status, including a missing one, is reported as NotAllowed, never as
        // Available.
        return j["status"].String switch
        {
            "AVAILABLE" => NameStatus.Available,
            "DUPLICATE" => NameStatus.Taken,
            _ => NameStatus.NotAllowed,
        };
    }

    /// <summary>
    /// A name Minecraft would accept at all: only the length and character rule
    /// is checked here. Whether it's free, or allowed (Mojang reserves some),
    /// is for the change step to report.
    /// </summary>
    public static bool IsValidName(string name) =>
        name.Length is >= 3 and <= 16 && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    /// <summary>Changes the profile name. Returns the confirmed new name.</summary>
    public static async Task<string> ChangeName(string name, string token)
    {
        var (s, j) = await Net.request(
            "https://api.minecraftservices.com/minecraft/profile/name/" + name,
            "PUT", null, null,
            new Dictionary<string, string> { ["Authorization"] = "Bearer " + token });

        // If the reply carries no name, the requested name is returned as the confirmed one.
        if (s == 200) return j["name"].String ?? name;

        // The service reports these as documented statuses; name them for the user rather than
        // showing a bare HTTP code or the API's English sentence.
        if (s == 400) throw new LauncherException(T.Invoke("名称不合法：只能用 3～16 个字母、数字或下划线。",
            "Invalid name: use 3–16 letters, digits or underscores."));
        if (s == 403) throw new LauncherException(T.Invoke("现在还不能改名：距离上次改名需要满 30 天。",
            "You can't change your name yet: it's been less than 30 days since the last change."));
        if (s == 409) throw new LauncherException(T.Invoke("这个名称已经被别人用了。",
            "That name is already taken."));
        if (s == 429) throw new LauncherException(T.Invoke("请求过于频繁，请稍后再试。",
            "Too many requests. Try again in a little while."));

        // The service's own message is appended only for statuses not handled above, and only when
        // it has one.
        var msg = j["errorMessage"].String ?? j["details"]["status"].String ?? "";
        throw new LauncherException(T.Invoke("改名失败（HTTP " + s + "）", "Couldn't change the name (HTTP " + s + ")") + (msg.Length == 0 ? "" : "：" + msg));
    }

    /// <summary>Which Mojang games this account owns.</summary>
    public sealed record Ownership(bool JavaPurchased, bool Bedrock, bool Dungeons, bool Legends);

    /// <summary>Which Mojang games this account owns.</summary>
    public static async Task<Ownership> GetOwnership(string token)
    {
        var (s, j) = await Get("/entitlements/mcstore", token);
        if (s != 200) throw new LauncherException(T.Invoke("无法读取拥有的游戏（HTTP " + s + "）", "Couldn't read owned games (HTTP " + s + ")"));
        // Items without a name become "", which matches none of the product names below. The set
        // makes repeated entries harmless.
        var items = j["items"].Array.Select(i => i["name"].String ?? "").ToHashSet();
        // Minecraft Java gets "game_minecraft" when purchased but "product_minecraft" for Game Pass — a
        // user with Java on a PC Game Pass ultimate subscription has no "game_minecraft" item, only
        // "product_minecraft".
        return new Ownership(
            items.Contains("game_minecraft") || items.Contains("product_minecraft"),
            items.Contains("game_minecraft_bedrock") || items.Contains("product_minecraft_bedrock"),
            // Dungeons/Legends use this scheme too: a purchase lands as "game_dungeons" or
            // "product_dungeons" depending on whether it's a store purchase or Game Pass, so check both.
            items.Contains("game_dungeons") || items.Contains("product_dungeons"),
            items.Contains("game_legends") || items.Contains("product_legends"));
    }

    /// <summary>
    /// The player's online-play standing: whether multiplayer and Realms are allowed, any ban (and when it ends), and whether
    /// chat is enabled. A missing flag counts as allowed, so it doesn't fail the whole thing.
    /// </summary>
    public sealed record Attributes(bool Multiplayer, bool Realms, bool Chat, Ban? MultiplayerBan);

    /// <summary>A multiplayer ban: when it lifts (absent for a permanent one) and why.</summary>
    public sealed record Ban(DateTime? Expires, string? Reason);

    /// <summary>The account's multiplayer/Realms/chat standing.</summary>
    public static async Task<Attributes> GetAttributes(string token)
    {
        var (s, j) = await Get("/player/attributes", token);
        if (s != 200) throw new LauncherException(T.Invoke("无法读取账号状态（HTTP " + s + "）", "Couldn't read account status (HTTP " + s + ")"));
        var priv = j["privileges"];
        Ban? ban = null;
        // The pattern matches only when MULTIPLAYER is an object with at least one member, so an
        // absent or empty scope means no ban.
        if (j["banStatus"]["bannedScopes"]["MULTIPLAYER"] is { Object.Count: > 0 } mp)
        {
            // The expiry is read as milliseconds since the Unix epoch, so 86400000 becomes
            // 1970-01-02 UTC. A missing value stays null, which the Ban record treats as
            // permanent.
            var e = mp["expires"].Double;
            // The readable reasonMessage is preferred, and the raw reason code is used only when
            // it is absent.
            ban = new Ban(e is { } ms ? DateTime.UnixEpoch.AddMilliseconds(ms) : null, mp["reasonMessage"].String ?? mp["reason"].String);
        }
        // Each privilege defaults to true when its flag is missing, so a partial response still
        // yields a result instead of reporting the account as blocked.
        return new Attributes(priv["multiplayerServer"]["enabled"].Bool ?? true,
            priv["multiplayerRealms"]["enabled"].Bool ?? true,
            priv["onlineChat"]["enabled"].Bool ?? true, ban);
    }
}
