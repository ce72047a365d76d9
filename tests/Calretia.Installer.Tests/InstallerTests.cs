/*
 * Drives the installer's wizard view model and main window under a headless Avalonia platform,
 * with HOME and XDG_CONFIG_HOME pointed at fresh temporary folders before any test runs. Each test
 * installs into its own temporary folder and checks the result through the view model, the
 * window's controls or the installed files. Each test ends by calling InstallService.RunUninstall,
 * which acts on the latest install without being given its folder and also removes the desktop
 * entry. The tests run one after another because they share the process environment, the console
 * and that latest install.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Calretia.Installer.Services;
using Calretia.Installer.ViewModels;
using Calretia.Installer.Views;

[assembly: AvaloniaTestApplication(typeof(Calretia.Installer.Tests.InstallerTests))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calretia.Installer.Tests;

public class InstallerTests
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>The record, the desktop folder and any started launcher stay inside the test run.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Temp("home"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp("config"));
        // Clearing DISPLAY here also clears it for every process the tests start, such as the
        // installed launcher.
        Environment.SetEnvironmentVariable("DISPLAY", null);
    }

    /// <summary>
    /// Each call makes a new folder. For example, Temp("home") gives something like
    /// &lt;temp&gt;/calretia-installer-tests/home1a2b3c4d, where the eight hex characters come from
    /// a new GUID, so repeated calls get separate folders.
    /// </summary>
    private static string Temp(string name) => Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "calretia-installer-tests", name + Guid.NewGuid().ToString("N")[..8])).FullName;

    /// <summary>
    /// Raises the routed Click event directly rather than simulating a pointer press.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static MainWindowViewModel Wizard(string dir, bool launch) =>
        new() { InstallDir = dir, LaunchAfterInstall = launch };

    /// <summary>Puts a script in the launcher's place (which may still be running) that writes down each start.</summary>
    private static string FakeLauncher(string dir)
    {
        var path = Path.Combine(dir, "CALRETIALauncher");
        // Deleting first makes the script a new file rather than a rewrite of a launcher binary
        // that may still be executing, which Linux refuses while that program runs.
        File.Delete(path);
        // Each start appends one line, so a file reading exactly "started\n" means exactly one
        // start.
        File.WriteAllText(path, "#!/bin/sh\necho started >> \"$(dirname \"$0\")/started.txt\"\n");
        // The script needs execute permission to be started as a program.
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        return Path.Combine(dir, "started.txt");
    }

    [AvaloniaFact]
    public async Task Install_unpacks_a_runnable_launcher_with_shortcut_record_and_progress()
    {
        // The folder name contains a space, which the Exec line checked below must keep inside
        // quotes.
        var dir = Path.Combine(Temp("install"), "CALRETIA Launcher");
        var vm = Wizard(dir, launch: false);
        var percents = new List<double>();
        // Collects every value ProgressPercent takes during the install.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.ProgressPercent)) percents.Add(vm.ProgressPercent); };

        await vm.StartInstallAsync();

        Assert.Equal(InstallPhase.Complete, vm.Phase);
        // More than two changes means progress passed through values between its start and its
        // end.
        Assert.True(percents.Count > 2);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify);
        Assert.Contains($"Exec=\"{dir}/CALRETIALauncher\"", File.ReadAllText(Path.Combine(desktop, "calretia-launcher.desktop")));
        Assert.True(File.Exists(Path.Combine(dir, "CALRETIALauncher.dll")));

        // Runs the unpacked launcher as a real process. CALRETIA_MANIFEST_URL sends its check to
        // port 1 of the loopback address, and exit code 1 is what the test expects from that
        // check.
        var check = Process.Start(new ProcessStartInfo(Path.Combine(dir, "CALRETIALauncher"), "--headless --check")
        {
            Environment = { ["CALRETIA_MANIFEST_URL"] = "http://127.0.0.1:1/version.json" },
            RedirectStandardError = true,
        })!;
        await check.WaitForExitAsync();
        Assert.Equal(1, check.ExitCode);

        // Captures what RunUninstall prints.
        var output = new StringWriter();
        Console.SetOut(output);
        Assert.Equal(0, InstallService.RunUninstall(silent: false));
        Assert.Contains("Removed CALRETIA Launcher from " + dir, output.ToString());
        Assert.False(Directory.Exists(dir));
        Assert.False(File.Exists(Path.Combine(desktop, "calretia-launcher.desktop")));
        // With the install already gone, a second uninstall returns 1.
        Assert.Equal(1, InstallService.RunUninstall(silent: true));
    }

    [AvaloniaFact]
    public async Task Launch_starts_the_installed_launcher_also_after_the_install_started_it()
    {
        var vm = Wizard(Temp("launch"), launch: true);
        var closed = 0;
        vm.RequestClose += () => closed++;
        await vm.StartInstallAsync();
        // The script is swapped in after the install, so a start made by the install itself is not
        // counted.
        var started = FakeLauncher(vm.InstallDir);

        vm.LaunchAndExit();
        Assert.Equal(1, closed);
        // Polls up to 100 times at 50 ms, about five seconds, because the launcher starts in a
        // separate process.
        for (var i = 0; i < 100 && !File.Exists(started); i++)
            await Task.Delay(50);
        Assert.Equal("started\n", File.ReadAllText(started));
        Assert.Equal(0, InstallService.RunUninstall(silent: true));
    }

    [AvaloniaFact]
    public async Task A_failed_install_shows_the_error_and_retry_enables_install_again()
    {
        // A regular file stands where a parent folder is needed, so creating the install folder
        // under it fails and the install ends in the Error phase.
        var file = Path.Combine(Temp("blocked"), "file");
        File.WriteAllText(file, "not a folder");
        var vm = Wizard(Path.Combine(file, "sub"), launch: false);
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // The INSTALL button is found by its TextBlock content before the install and kept, so
        // later asserts watch the same control.
        var install = window.GetLogicalDescendants().OfType<Button>().First(b => b.Content is TextBlock { Text: "INSTALL" });

        await vm.StartInstallAsync();
        Assert.Equal(InstallPhase.Error, vm.Phase);
        Assert.NotEmpty(vm.ErrorMessage);
        // Nothing was installed, so launching reports that the launcher was not found.
        vm.LaunchAndExit();
        Assert.Contains("was not found", vm.ErrorMessage);

        // Unlike INSTALL, the RETRY button's content is a plain string.
        Click(window.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, "RETRY")));
        Assert.True(vm.IsSetupPhase);
        Assert.Equal("", vm.ErrorMessage);
        Assert.True(install.IsEffectivelyEnabled);
        var folder = window.GetLogicalDescendants().OfType<TextBox>().First();
        // A whitespace-only folder disables INSTALL, and a real folder enables it again.
        folder.Text = " ";
        Assert.False(install.IsEffectivelyEnabled);
        folder.Text = Temp("retry");
        Assert.True(install.IsEffectivelyEnabled);

        Click(install);
        for (var i = 0; i < 100 && !vm.IsCompletePhase; i++)
            await Task.Delay(50);
        Assert.True(vm.IsCompletePhase);
        Assert.Equal(0, InstallService.RunUninstall(silent: true));
    }

    [AvaloniaFact]
    public async Task Closing_is_refused_while_installing()
    {
        var vm = Wizard(Temp("closing"), launch: false);
        var window = new MainWindow { DataContext = vm };
        window.Show();

        // Not awaited: the task comes back while the install is still running, so the phase can be
        // checked and the window closed mid-install.
        var install = vm.StartInstallAsync();
        Assert.True(vm.IsInstallingPhase);
        window.Close();
        Assert.True(window.IsVisible);

        await install;
        window.Close();
        Assert.False(window.IsVisible);
        Assert.Equal(0, InstallService.RunUninstall(silent: true));
    }
}
