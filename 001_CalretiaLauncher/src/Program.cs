/*
 * Chooses between the headless updater, when --headless appears among the arguments, and starting
 * the Avalonia desktop window.
 */
using System;
using System.Linq;
using Avalonia;
using Calretia.Launcher.Services;

namespace Calretia.Launcher;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Any(a => string.Equals(a, "--headless", StringComparison.OrdinalIgnoreCase)))
        {
            // --check, --no-launch and --force are read by RunHeadlessAsync itself; its result
            // becomes the process exit code.
            return UpdaterService.RunHeadlessAsync(args).GetAwaiter().GetResult();
        }

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
