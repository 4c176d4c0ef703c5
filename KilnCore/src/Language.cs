using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Kiln.Core;

public static class AppLanguageExtensions
{
    /// <summary>Stored representation in settings.</summary>
    public static string RawValue(this AppLanguage language) => language switch
    {
        AppLanguage.ZhHans => "zh-Hans",
        AppLanguage.ZhHant => "zh-Hant",
        _ => "en",
    };

    /// <summary>Name shown in the language menu, in that language's own script.</summary>
    public static string DisplayName(this AppLanguage language) => language switch
    {
        AppLanguage.ZhHans => "简体中文",
        AppLanguage.ZhHant => "繁體中文",
        _ => "English",
    };

    /// <summary>
    /// Language code for the game client's <c>options.txt</c>. Traditional-script users
    /// get <c>zh_hk</c> when they're in Hong Kong, <c>zh_tw</c> otherwise.
    /// </summary>
    public static string GameLanguage(this AppLanguage language) => language switch
    {
        AppLanguage.ZhHans => "zh_cn",
        AppLanguage.ZhHant => RegionInfo.CurrentRegion?.TwoLetterISORegionName == "HK"
            ? "zh_hk"
            : "zh_tw",
        _ => "en_us",
    };

    /// <summary>
    /// Null or unrecognised stored values follow the system language.
    /// </summary>
    public static AppLanguage Parse(string? rawValue) => rawValue switch
    {
        "zh-Hans" => AppLanguage.ZhHans,
        "zh-Hant" => AppLanguage.ZhHant,
        "en" => AppLanguage.En,
        _ => System,
    };

    /// <summary>
    /// Mirrors the system UI language; Traditional-script Chinese locales map to
    /// Traditional, other Chinese locales to Simplified, everything else to English.
    /// </summary>
    public static AppLanguage System
    {
        get
        {
            var code = CultureInfo.CurrentUICulture.Name;
            // The Traditional prefixes must be tested before the plain "zh" check, or zh-TW and
            // zh-HK would fall through to Simplified.
            if (code.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase)
                || code.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase)
                || code.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase)
                || code.StartsWith("zh-MO", StringComparison.OrdinalIgnoreCase))
                return AppLanguage.ZhHant;
            // Remaining Chinese locales such as zh-CN or zh-SG end up here.
            if (code.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return AppLanguage.ZhHans;
            return AppLanguage.En;
        }
    }
}

/// <summary>Language settings + char conversion.</summary>
public sealed class Localizer
{
    /// <summary>
    /// Process-wide instance that Localization.T reads on every call.
    /// </summary>
    public static readonly Localizer Shared = new();

    /// <summary>
    /// One lock guards both the language and the conversion cache.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _hantCache = [];
    private AppLanguage _language = AppLanguageExtensions.System;

    public AppLanguage Language
    {
        get { lock (_gate) return _language; }
        set { lock (_gate) _language = value; }
    }

    /// <summary>
    /// LCMapStringEx flag for mapping Simplified characters to Traditional.
    /// </summary>
    private const uint LCMAP_TRADITIONAL_CHINESE = 0x04000000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int LCMapStringEx(
        string? lpLocaleName, uint dwMapFlags, string lpSrcStr, int cchSrc,
        StringBuilder? lpDestStr, int cchDest, nint lpVersionInformation,
        nint lpReserved, nint lParam);

    /// <summary>
    /// Map Simplified Chinese to Traditional Chinese.
    /// Converted to Traditional results are cached keyed by the input string.
    /// </summary>
    public string Traditional(string s)
    {
        lock (_gate)
        {
            // The cache is keyed by the Simplified input and never trimmed, so every distinct
            // string stays for the life of the process.
            if (_hantCache.TryGetValue(s, out var hit)) return hit;

            // Use the Windows locale engine
            var buf = new StringBuilder(Math.Max(s.Length + 16, 64));
            // cchDest equals the buffer capacity, which is at least 64 and at least 16 above the
            // input length. When the call returns 0, the input is kept unchanged and still goes
            // through the replacements below.
            var n = LCMapStringEx(null, LCMAP_TRADITIONAL_CHINESE, s, s.Length, buf, buf.Capacity, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            var r = n > 0 ? buf.ToString() : s;

            // Fixed replacements for variant characters and regional vocabulary
            (string, string)[] variants =
            [
                ("游戲", "遊戲"), ("啓", "啟"), ("爲", "為"), ("裏", "裡"), ("綫", "線"),
                ("衆", "眾"), ("僞", "偽"), ("峯", "峰"), ("脣", "唇"), ("羣", "群"), ("檔案夾", "資料夾"),
                ("文件夾", "資料夾"),
                ("默認", "預設"), ("設置", "設定"), ("信息", "資訊"), ("賬號", "帳號"), ("內存", "記憶體"),
                ("網絡", "網路"), ("緩存", "快取"), ("加載", "載入"), ("程序", "程式"), ("視頻", "視訊"),
                ("屏幕", "螢幕"), ("文件", "檔案"),
            ];
            // Replacements run in array order over the whole string, so longer phrases listed
            // earlier take effect first. "文件夾" becomes "資料夾" before "文件" is turned into "檔案".
            foreach (var (simp, hant) in variants)
                r = r.Replace(simp, hant);

            // The value cached is the result after the fixed replacements.
            _hantCache[s] = r;
            return r;
        }
    }
}

/// <summary>
/// The app's UI texts. Only Simplified is encoded in source, so Traditional
/// comes from <see cref="Localizer.Traditional"/> and English from arguments.
/// </summary>
public static class Localization
{
    /// <summary>
    /// Chinese text; <paramref name="en"/> is used when the language is English,
    /// otherwise the text goes through <see cref="Localizer.Traditional"/> first.
    /// </summary>
    public static string T(this string zh, string en) => Localizer.Shared.Language switch
    {
        AppLanguage.ZhHans => zh,
        AppLanguage.ZhHant => Localizer.Shared.Traditional(zh),
        _ => en,
    };
}

/// <summary>
/// Call-site shorthand for <see cref="Localization.T"/>, usable unqualified via
/// <c>using static Kiln.Core.T;</c>.
/// </summary>
public static class T
{
    /// <summary>
    /// Text is picked at call time, so strings built before a language change keep the old
    /// language.
    /// </summary>
    public static string Invoke(string zh, string en) => Localization.T(zh, en);
}
