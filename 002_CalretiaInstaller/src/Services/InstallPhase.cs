namespace Calretia.Installer.Services;

/// <summary>
/// The wizard's screens, in the order an install passes through them.
/// </summary>
public enum InstallPhase
{
    Setup,
    Installing,
    Complete,
    Error,
}
