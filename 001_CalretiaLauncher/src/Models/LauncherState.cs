namespace Calretia.Launcher.Models;

/// <summary>
/// Where the launcher stands between sign-in, update check, install and play.
/// </summary>
public enum LauncherState
{
    Unauthenticated,
    Checking,
    InstallRequired,
    UpdateAvailable,
    Downloading,
    Paused,
    Verifying,
    Extracting,
    Installing,
    Ready,
    ReadyOffline,
    ComingSoon,
    Error,
}
