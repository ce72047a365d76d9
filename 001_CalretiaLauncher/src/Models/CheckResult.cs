namespace Calretia.Launcher.Models;

/// <summary>
/// Outcome of a game update check.
/// </summary>
public sealed class CheckResult
{
    public string Platform { get; init; } = string.Empty;
    public string? InstalledVersion { get; init; }
    public Manifest? Manifest { get; init; }
    public PlatformEntry? PlatformEntry { get; init; }
    public bool NeedsUpdate { get; init; }
    public bool ServerHealthy { get; init; }
    public bool ClientUnavailable { get; init; }
    public string? ErrorMessage { get; init; }
    public bool UseIncremental { get; init; }
    public ClientLatestInfo? ClientLatest { get; init; }
    public ClientFileManifest? FileManifest { get; init; }
    public long PatchBytesTotal { get; init; }
    public int PatchFileCount { get; init; }
}

/// <summary>
/// Outcome of a launcher self-update check.
/// </summary>
public sealed class SelfUpdateCheck
{
    public bool NeedsUpdate { get; init; }
    public string CurrentVersion { get; init; } = string.Empty;
    public string? RemoteVersion { get; init; }
    public bool ChannelMissing { get; init; }
    public PlatformEntry? Entry { get; init; }
    public string? ErrorMessage { get; init; }
}
