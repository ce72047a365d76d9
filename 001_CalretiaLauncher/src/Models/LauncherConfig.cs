namespace Calretia.Launcher.Models;

/// <summary>
/// Settings persisted in launcher.json.
/// </summary>
public sealed class LauncherConfig
{
    public string? ManifestUrl { get; set; }
    public string? InstallDirectory { get; set; }
    public bool AutoCloseOnLaunch { get; set; }
    public string? SelectedCharacterId { get; set; }
    public double DownloadSpeedLimitMb { get; set; }
    public string? DiscordUrl { get; set; }
}
