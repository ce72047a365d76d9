/*
 * Chooses between a headless uninstall, when --uninstall appears among the arguments, and starting
 * the Avalonia desktop window.
 */
using System;
using System.Linq;
using Avalonia;
using Calretia.Installer.Services;

namespace Calretia.Installer;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Any(a => string.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            // Switch matching ignores case and position, so "--UNINSTALL --silent" calls
            // RunUninstall(true), and its int result becomes the process exit code.
            return InstallService.RunUninstall(args.Any(a =>
                string.Equals(a, "--silent", StringComparison.OrdinalIgnoreCase)));
        }

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
