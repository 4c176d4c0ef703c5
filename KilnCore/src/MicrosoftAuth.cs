/*
 * Signs a player into Minecraft through Microsoft's device-code flow and turns the result into a
 * Minecraft session. RequestDeviceCode obtains a code for the user to enter, and Poll asks the
 * token endpoint until the user approves. The resulting Microsoft access token goes to Minecraft,
 * which trades it in turn for Xbox Live, XSTS and Minecraft tokens and then reads the player
 * profile. Refresh skips the device steps by redeeming a stored refresh token and reuses the same
 * chain. Every failure reaches the caller as a LauncherException carrying a message the user can
 * read.
 */
namespace Kiln.Core;

public static class MicrosoftAuth
{
    /// <summary>
    /// Interval and ExpiresIn are seconds; Poll uses them as its wait between requests and as its
    /// overall deadline.
    /// </summary>
    public record DeviceCode(string UserCode, string DeviceCodeValue, string VerificationUri, int Interval, int ExpiresIn);
    public record Result(string Name, string Uuid, string AccessToken, string RefreshToken, DateTime Expires);

    /// <summary>
    /// offline_access asks for a refresh token, and Poll only returns once one is present.
    /// </summary>
    public const string Scope = "XboxLive.signin offline_access";

    public static string ClientId()
    {
        // Read again on every request, so an empty setting fails before any network call is made.
        var id = LauncherSettings.Shared.EffectiveClientId;
        if (id.Length == 0)
            throw new LauncherException(T.Invoke("尚未设置微软登录所需的 Client ID。\n请在 设置 → 其他 中填写 Azure 应用 ID。", "The Client ID for Microsoft login is not set.\nEnter your Azure application ID in Settings → Other."));
        return id;
    }

    // MARK: - 起步

    public static async Task<DeviceCode> RequestDeviceCode(CancellationToken ct = default)
    {
        var (status, j) = await Net.request(
            "https://login.microsoftonline.com/consumers/oauth2/v2.0/devicecode",
            "POST",
            Net.formBody(new Dictionary<string, string>
            {
                ["client_id"] = ClientId(),
                ["scope"]     = Scope,
            }),
            "application/x-www-form-urlencoded", null, ct);

        // The fields are read before the status check, so a non-200 status or a missing code both
        // throw, preferring the server's error_description over e.g. "HTTP 400".
        var userCode = j["user_code"].String;
        var deviceCode = j["device_code"].String;
        if (status != 200 || userCode is null || deviceCode is null)
            throw new LauncherException(j["error_description"].String ?? $"HTTP {status}");

        // When the server omits fields, these fallbacks apply: a 5 s interval, a 900 s (15 min)
        // lifetime and a fixed verification page.
        return new DeviceCode(
            UserCode: userCode,
            DeviceCodeValue: deviceCode,
            VerificationUri: j["verification_uri"].String ?? "https://www.microsoft.com/link",
            Interval: (int)(j["interval"].Int ?? 5),
            ExpiresIn: (int)(j["expires_in"].Int ?? 900));
    }

    public static async Task<(string AccessToken, string RefreshToken)> Poll(DeviceCode dc, CancellationToken ct = default)
    {
        // This floor keeps a zero or tiny interval from flooding the endpoint; e.g. Interval 1
        // becomes 2.
        var interval = Math.Max(dc.Interval, 2);
        var deadline = DateTime.UtcNow.AddSeconds(dc.ExpiresIn);
        while (DateTime.UtcNow < deadline)
        {
            // The wait comes before each request, including the first, since the user cannot have
            // approved instantly; cancelling during the wait throws.
            await Task.Delay(TimeSpan.FromSeconds(interval), ct);

            Json j;
            // Cancellation the caller requested is rethrown, transient network errors just retry
            // on the next round with the same interval, and any other exception propagates.
            try
            {
                (_, j) = await Net.request("https://login.microsoftonline.com/consumers/oauth2/v2.0/token", "POST", Net.formBody(new Dictionary<string, string>
                {
                    ["client_id"] = ClientId(), ["device_code"] = dc.DeviceCodeValue,
                    ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                }), "application/x-www-form-urlencoded", null, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception err) when (Net.IsTransient(err)) { continue; }

            var access = j["access_token"].String;
            var refresh = j["refresh_token"].String;
            // A reply with an access token but no refresh token reaches the switch with no error
            // field and ends in the generic failure.
            if (access is not null && refresh is not null)
                return (access, refresh);

            switch (j["error"].String)
            {
                case "authorization_declined": throw new LauncherException(T.Invoke("登录已取消", "Sign-in cancelled"));
                case "expired_token":          throw new LauncherException(T.Invoke("登录代码已过期，请重试。", "The login code expired. Please try again."));
                case "authorization_pending":  break; // 等用户去网页输入确认
                // The longer wait is permanent for this poll; e.g. 5 s becomes 10, then 15 on a
                // second slow_down.
                case "slow_down":              interval += 5; break;
                default:                       throw new LauncherException(j["error_description"].String ?? T.Invoke("登录失败", "Sign-in failed"));
            }
        }

        // Reached when the deadline passes while the request is still pending.
        throw new LauncherException(T.Invoke("登录代码已过期，请重试。", "The login code expired. Please try again."));
    }

    // MARK: - 终点

    public static async Task<Result> Refresh(string refreshToken)
    {
        // The HTTP status is ignored here; success is judged only by the presence of access_token,
        // and no cancellation token is passed.
        var (_, j) = await Net.request(
            "https://login.microsoftonline.com/consumers/oauth2/v2.0/token",
            "POST",
            Net.formBody(new Dictionary<string, string>
            {
                ["client_id"]     = ClientId(),
                ["refresh_token"] = refreshToken,
                ["grant_type"]    = "refresh_token",
                ["scope"]         = Scope,
            }),
            "application/x-www-form-urlencoded", null, default);

        // If error_description is absent, concatenating null leaves the message ending in a bare
        // newline.
        if (j["access_token"].String is not { } access)
            throw new LauncherException(T.Invoke("正版登录已过期，请重新登录。", "Your Microsoft login expired. Please sign in again.") + "\n" + j["error_description"].String);

        // When the server returns a new refresh token it replaces the old one; otherwise the old
        // one is carried into the Result.
        return await Minecraft(access, j["refresh_token"].String ?? refreshToken);
    }

    /// 微软 OAuth AccessToken → Xbox Live → XSTS → Minecraft AccessToken → UUID + name。
    public static async Task<Result> Minecraft(string msAccess, string refresh, CancellationToken ct = default, Action<string>? progress = null)
    {
        // Progress, when supplied, is reported once before each of the four network stages.
        progress?.Invoke(T.Invoke("正在连接 Xbox Live…", "Connecting to Xbox Live…"));
        // Xbox Live
        var xboxBody = Json.From(new Dictionary<string, Json>
        {
            ["Properties"] = Json.From(new Dictionary<string, Json>
            {
                ["AuthMethod"] = Json.Of("RPS"), ["SiteName"] = Json.Of("user.auth.xboxlive.com"), ["RpsTicket"] = Json.Of("d=" + msAccess),
            }),
            ["RelyingParty"] = Json.Of("http://auth.xboxlive.com"),
            ["TokenType"]    = Json.Of("JWT"),
        });
        // The Microsoft access token travels as the RpsTicket with a "d=" prefix.
        var (_, xbl) = await Net.request(
            "https://user.auth.xboxlive.com/user/authenticate",
            "POST",
            xboxBody.Data(false),
            "application/json", null, ct);
        // Both the Xbox Live token and the user hash from the first xui claim are needed; the hash
        // is reused later in the Minecraft identity token.
        if (xbl["Token"].String is not { } xblToken || xbl["DisplayClaims"]["xui"][0]["uhs"].String is not { } uhs)
            throw new LauncherException(T.Invoke("登录失败", "Sign-in failed") + " (XBL)");

        progress?.Invoke(T.Invoke("正在验证 Xbox 账号权限…", "Checking Xbox account permissions…"));
        // XSTS
        var xstsBody = Json.From(new Dictionary<string, Json>
        {
            ["Properties"] = Json.From(new Dictionary<string, Json>
            {
                ["SandboxId"] = Json.Of("RETAIL"), ["UserTokens"] = Json.From(new[] { Json.Of(xblToken) }),
            }),
            ["RelyingParty"] = Json.Of("rp://api.minecraftservices.com/"),
            ["TokenType"]    = Json.Of("JWT"),
        });
        // XSTS exchanges the Xbox Live token for one scoped to the Minecraft services relying
        // party.
        var (xstsStatus, xsts) = await Net.request(
            "https://xsts.auth.xboxlive.com/xsts/authorize",
            "POST",
            xstsBody.Data(false),
            "application/json", null, ct);

        // Only a 401 that carries an XErr code is inspected; the listed codes map to specific
        // account problems, and any other code falls through to the generic XSTS failure with the
        // status.
        if (xstsStatus == 401 && xsts["XErr"].Int is { } err)
        {
            switch (err)
            {
                case 2148916233: throw new LauncherException(T.Invoke("该微软账号还没有 Xbox 档案，请先在 xbox.com 登录一次。", "This Microsoft account has no Xbox profile yet. Sign in at xbox.com once first."));
                case 2148916235: throw new LauncherException(T.Invoke("你所在的地区无法使用 Xbox Live，请更换网络后重试。", "Xbox Live isn't available in your region. Try another network."));
                case 2148916236:
                case 2148916237:
                case 2148916238: throw new LauncherException(T.Invoke("该账号为未成年账号，需要家长在 Xbox 家庭设置中允许后才能登录。", "This is a child account; a parent must allow it in Xbox family settings."));
            }
        }
        if (xsts["Token"].String is not { } xstsToken)
            throw new LauncherException(T.Invoke("登录失败", "Sign-in failed") + $" (XSTS {xstsStatus})");

        progress?.Invoke(T.Invoke("正在登录 Minecraft…", "Signing into Minecraft…"));
        // Minecraft
        var mcBody = Json.From(new Dictionary<string, Json> { ["identityToken"] = Json.Of($"XBL3.0 x={uhs};{xstsToken}") });
        // identityToken is formed as "XBL3.0 x=" + uhs + ";" + XSTS token.
        var (mcStatus, mcJson) = await Net.request(
            "https://api.minecraftservices.com/authentication/login_with_xbox",
            "POST",
            mcBody.Data(false),
            "application/json", null, ct);

        if (mcJson["access_token"].String is not { } mcToken)
        {
            // The detail text prefers errorMessage, then error, and is empty when neither field
            // exists.
            var detail = mcJson["errorMessage"].String ?? mcJson["error"].String ?? "";
            Log.log($"[Auth] login_with_xbox 失败：HTTP {mcStatus} {detail}");
            // A 403 or an "Invalid app registration" detail means the Client ID lacks Minecraft
            // API approval; 429 means rate limiting; anything else gets the status, with the
            // detail appended after a colon if it is non-empty.
            if (mcStatus == 403 || detail.Contains("Invalid app registration"))
                throw new LauncherException(T.Invoke("微软账号已验证，但这个启动器的 Client ID 还没有获准使用 Minecraft 接口。需要用该 ID 向微软申请 Minecraft API 访问权限（详见 https://aka.ms/AppRegInfo），批准后即可登录。", "Your Microsoft account was verified, but this launcher's Client ID isn't approved for the Minecraft API yet. Request Minecraft API access for this ID (see https://aka.ms/AppRegInfo); sign-in will work once it's approved."));
            if (mcStatus == 429) throw new LauncherException(T.Invoke("请求过于频繁，请稍后再试。", "Too many requests. Try again in a little while."));
            throw new LauncherException(T.Invoke($"登录失败（Minecraft，HTTP {mcStatus}）", $"Sign-in failed (Minecraft, HTTP {mcStatus})") + (detail.Length == 0 ? "" : "：" + detail));
        }
        // The expiry is taken before the profile request and defaults to 86,400 s (one day) when
        // expires_in is missing.
        var expires = DateTime.UtcNow.AddSeconds(mcJson["expires_in"].Int ?? 86_400);

        progress?.Invoke(T.Invoke("正在读取 Minecraft 玩家档案…", "Loading the Minecraft player profile…"));
        // 玩家档案
        var (profStatus, prof) = await Net.request(
            "https://api.minecraftservices.com/minecraft/profile",
            "GET",
            null,
            null,
            new Dictionary<string, string> { ["Authorization"] = "Bearer " + mcToken }, ct);
        // A 404 means the account doesn't own the game; a successful reply lacking id or name
        // means no profile has been created yet.
        if (profStatus == 404) throw new LauncherException(T.Invoke("该账号没有 Minecraft: Java Edition，或 Game Pass 已过期。", "This account doesn't own Minecraft: Java Edition, or Game Pass has expired."));
        if (prof["id"].String is not { } uuid || prof["name"].String is not { } name)
            throw new LauncherException(T.Invoke("请先在 minecraft.net 创建玩家档案。", "Create a player profile at minecraft.net first."));

        // RefreshToken is passed through unchanged from the caller.
        return new Result(
            Name: name,
            Uuid: uuid,
            AccessToken: mcToken,
            RefreshToken: refresh,
            Expires: expires);
    }
}
