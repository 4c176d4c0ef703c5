/*
 * Holds the launcher's settings as a JSON object kept in memory and mirrored to a settings file,
 * and reads and writes per-instance setup files. The constructor parses the file into _store, runs
 * a one-time migration, then copies each key into a typed backing field through the lenient Get*
 * readers, which fall back to a default on missing or mistyped values. Each public setter updates
 * its field and calls Set, which writes the key into _store and rewrites the whole file under
 * _gate. LauncherWindowPreset and Pcl2PromptConfirmed have no field and read _store on each get.
 * Keys this class never reads stay in _store and are written back on every save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Kiln.Core;

public sealed class LauncherSettings
{
    /// <summary>
    /// Process-wide instance bound to settings.json under Paths.Support; it pushes its language to
    /// Localizer.Shared on load and on every Language change.
    /// </summary>
    public static readonly LauncherSettings Shared = new();
    static readonly JsonSerializerOptions FileOptions = new() { WriteIndented = true };
    /// <summary>
    /// Null properties are left out of setup.json, so an InstanceSetup with only JavaPath set
    /// writes just that one key.
    /// </summary>
    static readonly JsonSerializerOptions SetupOptions =
        new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = true };

    /// <summary>
    /// Guards _store across Raw, Set, Remove and Save; the typed backing fields are not read or
    /// written under it.
    /// </summary>
    private readonly object _gate = new();
    private readonly JsonObject _store;   // 保留读到的全部键
    /// <summary>
    /// When null, Save does nothing; the constructor can also null it after a failed backup copy.
    /// </summary>
    private readonly string? _file;
    private readonly bool _applyLanguage;

    private AppLanguage _language;
    private string _minecraftFolder;
    private List<string> _extraFolders;
    private string _selectedInstance;
    private string _javaPath;
    private List<string> _customJavas;
    private bool _memoryAuto;
    private double _memoryGB;
    private WindowMode _windowMode;
    private int _windowWidth, _windowHeight;
    private VisibilityMode _visibility;
    private IsolationMode _isolation;
    private string _customInfo;
    private string _jvmArgs, _gameArgs;
    private bool _skipAssetCheck;
    private GCMode _gcMode;
    private bool _classDataSharing, _compactHeaders, _fastVerify;
    private DownloadSource _versionListSource, _fileSource;
    private int _downloadThreads;
    private bool _gameLanguageAuto;
    private string _msClientId, _curseforgeKey;
    private bool _autoCheckUpdates;
    private DateTime? _lastUpdateCheck;
    private bool _debugLog, _systemNotifications;
    private bool _pcl2TakenOver;
    private string _pcl2Root;

    /// <summary>启动器窗口大小预设，取值 0..2。</summary>
    public int LauncherWindowPreset
    {
        // A missing or non-numeric value yields 1; the getter does not clamp what it reads.
        get => (int)GetInt("launcherWindowPreset", 1);
        // Out-of-range values are clamped before storing, e.g. 5 is saved as 2 and -1 as 0.
        set => Set("launcherWindowPreset", Math.Clamp(value, 0, 2));
    }

    public bool Pcl2PromptConfirmed
    {
        // A missing or non-boolean value gives false.
        get => GetBool("pcl2PromptConfirmed", false);
        set => Set("pcl2PromptConfirmed", value);
    }

    /// <summary>
    /// Instance with no file: it starts from defaults, Set changes stay in memory, and Localizer is
    /// left alone.
    /// </summary>
    public static LauncherSettings Ephemeral() => new(null, false);
    private LauncherSettings() : this(System.IO.Path.Combine(Paths.Support, "settings.json"), true) { }

    private LauncherSettings(string? file, bool applyLanguage)
    {
        _file = file;
        _applyLanguage = applyLanguage;
        JsonObject? parsed = null;
        if (_file is not null && System.IO.File.Exists(_file))
        {
            // A missing, unreadable or non-object file leaves parsed null, so every getter falls
            // back to its default. An existing file that could not be read is first copied to a
            // .bak sibling before the next Set overwrites it with only the keys written since; if
            // that copy fails, this instance never writes the file.
            try { parsed = JsonNode.Parse(System.IO.File.ReadAllText(_file)) as JsonObject; } catch { }
            if (parsed is null)
                try { System.IO.File.Copy(_file, _file + ".bak", overwrite: true); } catch { _file = null; }
        }
        // With nothing parsed this store is empty, so each Get* below returns its default.
        _store = parsed ?? new JsonObject();

        // A missing key passes null, and the resulting language is whatever
        // AppLanguageExtensions.Parse makes of null.
        _language           = AppLanguageExtensions.Parse(GetString("language", null));
        _minecraftFolder    = GetString("minecraftFolder", Paths.DefaultMinecraft);
        _extraFolders       = GetStringList("extraFolders");
        _selectedInstance   = GetString("selectedInstance", "");
        _javaPath           = GetString("javaPath", "");
        _customJavas        = GetStringList("customJavas");
        _memoryAuto         = GetBool("memoryAuto", true);
        _memoryGB           = GetDouble("memoryGB", 4.0);
        _windowMode         = GetEnum("windowMode", WindowMode.DefaultSize);
        _windowWidth        = (int)GetInt("windowWidth", 854);
        _windowHeight       = (int)GetInt("windowHeight", 480);
        _visibility         = GetEnum("visibility", VisibilityMode.Keep);
        _isolation          = GetEnum("isolation", IsolationMode.ModdedAndPreview);
        _customInfo         = GetString("customInfo", "Kiln");
        _jvmArgs            = GetString("jvmArgs", "");
        _gameArgs           = GetString("gameArgs", "");
        _skipAssetCheck     = GetBool("skipAssetCheck", false);
        _gcMode             = GetEnum("gcMode", GCMode.G1);
        _classDataSharing   = GetBool("classDataSharing", true);
        _compactHeaders     = GetBool("compactHeaders", true);
        _fastVerify         = GetBool("fastVerify", true);
        // 一次性迁移：清掉旧的下载源设置，线程数仍是旧默认值 32 时一并清掉（只做一次）。
        if (!GetBool("migratedToOfficialSource", false))
        {
            // Each Remove that finds its key and the Set below save at once, so one migration can
            // rewrite the file up to four times.
            Remove("versionListSource");
            Remove("fileSource");
            // The default passed here is 64, not 32, so a missing key is never mistaken for the
            // old default; a stored 32 is dropped and read back as 64 below.
            if (GetInt("downloadThreads", 64) == 32) Remove("downloadThreads");   // 仅当确是旧默认值
            Set("migratedToOfficialSource", true);
        }
        // These reads must follow the migration so the removed keys fall back to OfficialFirst.
        _versionListSource  = GetEnum("versionListSource", DownloadSource.OfficialFirst);
        _fileSource         = GetEnum("fileSource", DownloadSource.OfficialFirst);
        // Clamps to 1..256: a stored 500 reads as 256, and 0 or a negative number reads as 1.
        _downloadThreads    = Math.Max(1, Math.Min(256, (int)GetInt("downloadThreads", 64)));
        _gameLanguageAuto   = GetBool("gameLanguageAuto", true);
        _msClientId         = GetString("msClientId", "");
        _autoCheckUpdates   = GetBool("autoCheckUpdates", true);
        _curseforgeKey      = GetString("curseforgeKey", "");
        _lastUpdateCheck    = GetDate("lastUpdateCheck");
        // The environment variable only has to exist, whatever its value; it forces true even when
        // the file says false, and the saved key is left as it was.
        _debugLog           = GetBool("debugLog", false) ||
                              Environment.GetEnvironmentVariable("KILN_DEBUG") is not null;
        _systemNotifications = GetBool("systemNotifications", true);
        _pcl2TakenOver      = GetBool("pcl2TakenOver", false);
        _pcl2Root           = GetString("pcl2Root", "");

        // Runs last so _language is already loaded; only the Shared instance passes true here.
        if (_applyLanguage) Localizer.Shared.Language = Language;
    }

    // ----- 读写 -----

    private JsonNode? Raw(string key) { lock (_gate) return _store[key]; }

    private string GetString(string key, string? def)
    {
        // The explicit cast throws when the node is not a JSON string, e.g. a number, and the
        // catch returns def; a JSON null or missing key also gives def, and a null def becomes "".
        try { return (string?)Raw(key) ?? def ?? ""; } catch { return def ?? ""; }
    }

    private List<string> GetStringList(string key)
    {
        try
        {
            // JSON null elements are dropped, but one non-string element such as a number makes
            // the cast throw and the whole list comes back empty; a missing key or non-array also
            // gives an empty list.
            if (Raw(key) is JsonArray a)
                return [.. a.Select(n => (string?)n).Where(n => n is not null).Select(n => n!)];
        }
        catch { }
        return [];
    }

    private long GetInt(string key, long def)
    {
        try
        {
            if (Raw(key) is JsonValue v)
            {
                // An integer is taken as long first, then as int; a stored 3.9 fails both and
                // reaches the double branch below, giving 3.
                if (v.TryGetValue<long>(out var l)) return l;
                if (v.TryGetValue<int>(out var i)) return i;
                // double → 截断，但只收「有限且确在 long 范围内」的值。
                if (v.TryGetValue<double>(out var d)
                    && double.IsFinite(d) && d >= long.MinValue && d < long.MaxValue)
                    return (long)d;
            }
        }
        catch { }
        // Missing keys, strings, booleans and out-of-range numbers all end here with def.
        return def;
    }

    private double GetDouble(string key, double def)
    {
        // A JSON number converts; a string or boolean makes the cast throw, and def is used.
        try { return (double?)Raw(key) ?? def; } catch { return def; }
    }

    private bool GetBool(string key, bool def)
    {
        // Only a JSON true or false counts; the string "true" or the number 1 throws in the cast
        // and gives def.
        try { return (bool?)Raw(key) ?? def; } catch { return def; }
    }

    private DateTime? GetDate(string key)
    {
        try
        {
            // Only a string value is parsed; round-trip kind keeps a trailing Z as UTC, matching
            // the "O" text LastUpdateCheck writes, and unparsable text or a non-string value
            // returns null.
            if ((string?)Raw(key) is { } s &&
                DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.RoundtripKind, out var d))
                return d;
        }
        catch { }
        return null;
    }

    /// <summary>把 raw 值映成枚举：未知原始值回退到默认。</summary>
    private T GetEnum<T>(string key, T def) where T : struct, Enum
    {
        // The default goes through GetInt as its integer, so a missing key comes back as def;
        // Enum.IsDefined then rejects unknown numbers, e.g. a stored 99 with no such member gives
        // def.
        int v = (int)GetInt(key, Convert.ToInt32(def));
        return Enum.IsDefined(typeof(T), v) ? (T)(object)v : def;
    }

    private void Set(string key, JsonNode? value)
    {
        lock (_gate)
        {
            // Assigning null stores a JSON null rather than deleting the key; Remove is what
            // deletes it.
            _store[key] = value;
            // Save runs inside the lock, so two setters cannot interleave their writes to the temp
            // file.
            Save();
        }
    }

    private void Remove(string key)
    {
        // Saves only when the key was present, so the migration causes no write for keys a file
        // never had.
        lock (_gate)
            if (_store.Remove(key)) Save();
    }

    private void Save()
    {
        if (_file is null) return;
        // Failures are logged, not thrown; the in-memory value stays changed, so the getter and
        // the file can disagree until the next successful Save.
        try
        {
            // Writing a sibling temp file and then moving it over the target means a failed write
            // leaves the previous file whole.
            var tmp = _file + ".tmp";
            System.IO.File.WriteAllText(tmp, _store.ToJsonString(FileOptions));
            System.IO.File.Move(tmp, _file, overwrite: true);
        }
        catch (Exception e) { Log.log("[Settings] 保存失败：" + e.Friendly()); }
    }

    /// <summary>
    /// Per-instance overrides kept in versionDir/.kiln/setup.json; every member is nullable, so
    /// null means the key was absent from the file.
    /// </summary>
    public sealed class InstanceSetup
    {
        [JsonPropertyName("isolation")]   public bool? Isolation { get; set; }
        [JsonPropertyName("javaPath")]    public string? JavaPath { get; set; }
        [JsonPropertyName("memoryGB")]    public double? MemoryGB { get; set; }
        [JsonPropertyName("jvmArgs")]     public string? JvmArgs { get; set; }
        [JsonPropertyName("gameArgs")]    public string? GameArgs { get; set; }
        [JsonPropertyName("serverEnter")] public string? ServerEnter { get; set; }
        [JsonPropertyName("customInfo")]  public string? CustomInfo { get; set; }
        /// <summary>
        /// Stored through the converter below as a number of seconds, not as a date string.
        /// </summary>
        [JsonPropertyName("lastPlayed"), JsonConverter(typeof(SwiftDateConverter))]
        public DateTime? LastPlayed { get; set; }
        [JsonPropertyName("playTime")]    public double? PlayTime { get; set; }
        [JsonPropertyName("icon")]        public string? Icon { get; set; }
        [JsonPropertyName("account")]     public string? Account { get; set; }
        [JsonPropertyName("importedFrom")] public string? ImportedFrom { get; set; }
    }

    /// <summary>Foundation 的 Date 按公历 2001-01-01 计秒（含小数）编码。</summary>
    public sealed class SwiftDateConverter : JsonConverter<DateTime>
    {
        static readonly DateTime Reference = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Reads seconds past 2001-01-01 UTC: 90061.5 becomes 2001-01-02 01:01:01.5 UTC.
        /// </summary>
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => Reference.AddSeconds(reader.GetDouble());
        /// <summary>
        /// Converts to UTC first, so an Unspecified-kind value is treated as local time;
        /// 2001-01-02T00:00Z writes 86400.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
            => writer.WriteNumberValue((value.ToUniversalTime() - Reference).TotalSeconds);
    }

    // ----- 公开属性（每个 setter 立即落盘） -----

    public AppLanguage Language
    {
        get => _language;
        // The file gets the new raw value before Localizer.Shared is switched.
        set { _language = value; Set("language", AppLanguageExtensions.RawValue(value));
              if (_applyLanguage) Localizer.Shared.Language = value; }
    }

    /// <summary>主 `.minecraft` 路径。</summary>
    public string MinecraftFolder { get => _minecraftFolder; set { _minecraftFolder = value; Set("minecraftFolder", value); } }

    /// <summary>
    /// The getter hands out the live list; changing it in place alters memory only and reaches the
    /// file only when a list is assigned back through this setter.
    /// </summary>
    public List<string> ExtraFolders { get => _extraFolders; set { _extraFolders = value; Set("extraFolders", new JsonArray(value.Select(v => (JsonNode?)v).ToArray())); } }

    public string SelectedInstance { get => _selectedInstance; set { _selectedInstance = value; Set("selectedInstance", value); } }

    public string JavaPath { get => _javaPath; set { _javaPath = value; Set("javaPath", value); } }

    /// <summary>
    /// As with ExtraFolders, in-place changes to the returned list are not saved.
    /// </summary>
    public List<string> CustomJavas { get => _customJavas; set { _customJavas = value; Set("customJavas", new JsonArray(value.Select(v => (JsonNode?)v).ToArray())); } }

    public bool MemoryAuto { get => _memoryAuto; set { _memoryAuto = value; Set("memoryAuto", value); } }

    public double MemoryGB { get => _memoryGB; set { _memoryGB = value; Set("memoryGB", value); } }

    /// <summary>
    /// Enums are saved as their integer value, which GetEnum maps back and checks on load.
    /// </summary>
    public WindowMode WindowModeSetting { get => _windowMode; set { _windowMode = value; Set("windowMode", (int)value); } }

    public int WindowWidth { get => _windowWidth; set { _windowWidth = value; Set("windowWidth", value); } }

    public int WindowHeight { get => _windowHeight; set { _windowHeight = value; Set("windowHeight", value); } }

    public VisibilityMode Visibility { get => _visibility; set { _visibility = value; Set("visibility", (int)value); } }

    public IsolationMode Isolation { get => _isolation; set { _isolation = value; Set("isolation", (int)value); } }

    public string CustomInfo { get => _customInfo; set { _customInfo = value; Set("customInfo", value); } }

    public string JvmArgs { get => _jvmArgs; set { _jvmArgs = value; Set("jvmArgs", value); } }

    public string GameArgs { get => _gameArgs; set { _gameArgs = value; Set("gameArgs", value); } }

    public bool SkipAssetCheck { get => _skipAssetCheck; set { _skipAssetCheck = value; Set("skipAssetCheck", value); } }

    public GCMode GcMode { get => _gcMode; set { _gcMode = value; Set("gcMode", (int)value); } }

    public bool ClassDataSharing { get => _classDataSharing; set { _classDataSharing = value; Set("classDataSharing", value); } }

    public bool CompactHeaders { get => _compactHeaders; set { _compactHeaders = value; Set("compactHeaders", value); } }

    public bool FastVerify { get => _fastVerify; set { _fastVerify = value; Set("fastVerify", value); } }

    public DownloadSource VersionListSource { get => _versionListSource; set { _versionListSource = value; Set("versionListSource", (int)value); } }

    public DownloadSource FileSource { get => _fileSource; set { _fileSource = value; Set("fileSource", (int)value); } }

    /// <summary>
    /// Clamped before storing, as on load, so assigning 1000 saves 256.
    /// </summary>
    public int DownloadThreads { get => _downloadThreads; set { _downloadThreads = Math.Max(1, Math.Min(256, value)); Set("downloadThreads", _downloadThreads); } }

    public bool GameLanguageAuto { get => _gameLanguageAuto; set { _gameLanguageAuto = value; Set("gameLanguageAuto", value); } }

    /// <summary>
    /// Last step of the EffectiveClientId lookup; HasEmbeddedClientId is true whenever this is
    /// non-empty.
    /// </summary>
    private static readonly string? EmbeddedClientId = "YOUR_MS_CLIENT_ID";
    public string MsClientId { get => _msClientId; set { _msClientId = value; Set("msClientId", value); } }

    public bool AutoCheckUpdates { get => _autoCheckUpdates; set { _autoCheckUpdates = value; Set("autoCheckUpdates", value); } }

    public string CurseforgeKey { get => _curseforgeKey; set { _curseforgeKey = value; Set("curseforgeKey", value); } }

    public DateTime? LastUpdateCheck
    {
        get => _lastUpdateCheck;
        set
        {
            _lastUpdateCheck = value;
            // "O" writes a round-trip string that GetDate parses back with its kind; null stores a
            // JSON null, which GetDate reads as null.
            Set("lastUpdateCheck", value?.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Saving false turns it off for this run, but the next load is true again while KILN_DEBUG is
    /// set.
    /// </summary>
    public bool DebugLog { get => _debugLog; set { _debugLog = value; Set("debugLog", value); } }

    public bool SystemNotifications { get => _systemNotifications; set { _systemNotifications = value; Set("systemNotifications", value); } }

    public bool Pcl2TakenOver { get => _pcl2TakenOver; set { _pcl2TakenOver = value; Set("pcl2TakenOver", value); } }

    public string Pcl2Root { get => _pcl2Root; set { _pcl2Root = value; Set("pcl2Root", value); } }

    /// <summary>实际使用的 clientId：用户配置 → 环境变量 → 内置值。</summary>
    public string EffectiveClientId
    {
        get
        {
            // A whitespace-only user value trims to empty and falls through, e.g. "  " moves on to
            // the environment variable and then the built-in value.
            var user = MsClientId.Trim();
            if (user.Length > 0) return user;
            var env = Environment.GetEnvironmentVariable("KILN_MS_CLIENT_ID");
            if (env is { Length: > 0 }) return env;
            return EmbeddedClientId ?? "";
        }
    }

    public bool HasEmbeddedClientId => !string.IsNullOrEmpty(EmbeddedClientId);

    // ----- 派生状态 -----

    public string MinecraftPath => MinecraftFolder;

    // ----- 实例级设置（版本隔离等）-----

    public InstanceSetup InstanceSetupOf(string versionDir)
    {
        // A missing file, malformed JSON or a literal null all yield a fresh empty InstanceSetup,
        // so callers get neither null nor an exception.
        try
        {
            var f = System.IO.Path.Combine(versionDir, ".kiln", "setup.json");
            if (System.IO.File.Exists(f))
                return JsonSerializer.Deserialize<InstanceSetup>(System.IO.File.ReadAllText(f), SetupOptions)
                       ?? new InstanceSetup();
        }
        catch { }
        return new InstanceSetup();
    }

    public void SaveInstanceSetup(InstanceSetup setup, string versionDir)
    {
        try
        {
            // Creates .kiln if needed and overwrites setup.json directly; errors are logged, not
            // thrown, so the caller cannot tell whether the write happened.
            var dir = System.IO.Path.Combine(versionDir, ".kiln");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "setup.json"),
                                        JsonSerializer.Serialize(setup, SetupOptions));
        }
        catch (Exception e) { Log.log("[Settings] 保存版本设置失败：" + e.Friendly()); }
    }
}
