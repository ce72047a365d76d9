namespace Calretia.Launcher.Models;

/// <summary>
/// version.json: the latest game client, its full archive per platform, and the launcher channel.
/// </summary>
public sealed class Manifest
{
    public string Latest { get; set; } = string.Empty;
    public string? ReleasedAt { get; set; }
    public string? Notes { get; set; }
    public Dictionary<string, PlatformEntry> Platforms { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public LauncherChannel? Launcher { get; set; }
}

/// <summary>
/// The launcher's own builds, published beside the game client in version.json.
/// </summary>
public sealed class LauncherChannel
{
    public string? Latest { get; set; }
    public Dictionary<string, PlatformEntry> Platforms { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// One downloadable build: its location relative to version.json, size and SHA-256.
/// </summary>
public sealed class PlatformEntry
{
    public string? Url { get; set; }
    public long Size { get; set; }
    public string? Sha256 { get; set; }
}
