namespace Calretia.Launcher.Models;

/// <summary>
/// The three pages of the signed-in launcher window.
/// </summary>
public enum LauncherTab
{
    Overview,
    NewsPatches,
    Settings,
}
