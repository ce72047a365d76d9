/*
 * One install progress report: percent done and status text.
 */
namespace Calretia.Installer.Services;

public sealed class InstallProgress
{
    public double Percent { get; init; }
    public string Status { get; init; } = "";
}
