namespace Kiln.Core;

/// <summary>How one launch differs from a plain Play.</summary>
public sealed class LaunchOptions
{
    public bool Demo { get; set; }
    /// <summary>A .bat path: the launch is written there instead of started.</summary>
    public string? ExportScript { get; set; }
    /// <summary>A save folder name opened through quick play.</summary>
    public string? World { get; set; }
    public string? ServerIp { get; set; }
}
