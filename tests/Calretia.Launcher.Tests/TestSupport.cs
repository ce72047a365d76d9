/*
 * Sets up the launcher test assembly: a headless Avalonia app, a config folder inside the test
 * run, temporary folders, a copy of the sample release and a wait helper that pumps the UI
 * dispatcher. Stub starts the stubs/ server on a port chosen by the system. It hands out view
 * models that reach that server through CALRETIA_MANIFEST_URL and CALRETIA_NAKAMA_URL. Because
 * these are process-wide environment variables, tests in this assembly run one at a time.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Calretia.Launcher.ViewModels;
using Calretia.Stubs;
using Microsoft.AspNetCore.Builder;

[assembly: AvaloniaTestApplication(typeof(Calretia.Launcher.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calretia.Launcher.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>The saved session goes to a folder of the test run, never the user's own.</summary>
    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempDir("xdg"));

    public static string TempDir(string name)
    {
        // For example, TempDir("game") gives <temp>/calretia-tests/game-1a2b3c4d, with eight hex
        // characters from a new GUID.
        var dir = Path.Combine(Path.GetTempPath(), "calretia-tests", name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>The sample release of stubs/, copied so that a test may change it.</summary>
    public static string SampleRelease()
    {
        var dir = TempDir("release");
        foreach (var file in Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "release"), "*", SearchOption.AllDirectories))
        {
            // Keeps each file's path relative to the release folder, so subfolders such as
            // client/0.1.7 are copied as they are.
            var target = Path.Combine(dir, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "release"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        return dir;
    }

    /// <summary>Waits, pumping the UI dispatcher, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 15000)
    {
        // Checks every 20 ms, and each round runs queued UI-thread jobs so that work posted to the
        // dispatcher can make the condition true. The default of 15000 ms allows about 750 rounds
        // before the assert fails.
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < timeoutMs, "timed out");
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
    }
}

/// <summary>The stand-in server of stubs/ on a free port of 127.0.0.1.</summary>
public sealed class Stub : IAsyncDisposable
{
    private readonly WebApplication _app;

    public Stub(string? release = null, params string[] extra)
    {
        // Without a given release folder, each Stub serves its own fresh copy.
        Release = release ?? TestApp.SampleRelease();
        // Port 0 lets the system pick a free port. Extra arguments such as --token-lifetime 2 are
        // passed after these.
        _app = StubServer.Build(["--port", "0", "--release", Release, .. extra]);
        // The constructor cannot await, so it blocks until the server is listening. Urls then
        // holds the address and port actually bound.
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.First();
    }

    public string Release { get; }
    public string Url { get; }
    public string ManifestUrl => Url + "/version.json";

    /// <summary>A view model as the program makes it, pointed at this stand-in and a fresh install folder.</summary>
    public MainWindowViewModel NewViewModel(string? installDir = null)
    {
        // Each call sets the process environment for this stub, so view models made later follow
        // the most recent call.
        Environment.SetEnvironmentVariable("CALRETIA_MANIFEST_URL", ManifestUrl);
        Environment.SetEnvironmentVariable("CALRETIA_NAKAMA_URL", Url);
        // launcher.json next to the test binaries is deleted, so a file left by one test does not
        // reach the next view model.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "launcher.json"));
        return new MainWindowViewModel { InstallDirInput = installDir ?? TestApp.TempDir("game") };
    }

    public async Task<MainWindowViewModel> SignedIn(string? installDir = null)
    {
        var vm = NewViewModel(installDir);
        vm.ShowRegisterMode();
        vm.AuthUsername = "pilot";
        // A new GUID in the e-mail lets SignedIn run more than once on one stub without the
        // addresses colliding.
        vm.AuthEmail = $"pilot{Guid.NewGuid():N}@mail.example";
        vm.AuthPassword = vm.AuthConfirmPassword = "password1";
        await vm.SubmitAuthAsync();
        Assert.True(vm.IsAuthenticated);
        return vm;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
