/*
 * Drives the launcher's update flow end to end against a Stub release server. Each test gets a
 * fresh temp install directory and, in most tests, a signed-in view model; it then changes the
 * published files or the local install and checks the button text, status message and files on
 * disk. Stub supplies the release folder and its URL and is disposed asynchronously when each test
 * ends. DropFileManifests removes the per-platform file manifests, so the launcher falls back to
 * the full archive named in version.json. The last two tests call UpdaterService directly, without
 * a view model, to check self-update and headless exit codes.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Calretia.Launcher.Models;
using Calretia.Launcher.Services;
using Calretia.Launcher.ViewModels;

namespace Calretia.Launcher.Tests;

public class UpdateTests
{
    /// <summary>The server then publishes only the full archive of version.json.</summary>
    private static void DropFileManifests(Stub stub) => Directory.Delete(Path.Combine(stub.Release, "client", new UpdaterService().Platform), true);

    [AvaloniaFact]
    public async Task Check_ends_in_install_update_ready_coming_soon_error_or_offline_play()
    {
        await using var stub = new Stub();
        var game = TestApp.TempDir("game");
        var vm = await stub.SignedIn(game);
        // With nothing in the install directory, the client is offered for download.
        Assert.Equal("DOWNLOAD", vm.PrimaryButtonText);

        // Unpacking the published 0.1.7 archive and writing the same version to version.txt makes
        // the install current, so the check ends at PLAY; writing 0.1.6 next makes it older than
        // the published 0.1.7.
        ZipFile.ExtractToDirectory(Path.Combine(stub.Release, "client", "CALRETIA-0.1.7-linux.zip"), game);
        File.WriteAllText(Path.Combine(game, "version.txt"), "0.1.7");
        await vm.CheckForUpdatesAsync(false);
        Assert.Equal("PLAY", vm.PrimaryButtonText);

        File.WriteAllText(Path.Combine(game, "version.txt"), "0.1.6");
        await vm.CheckForUpdatesAsync(false);
        Assert.Equal("UPDATE", vm.PrimaryButtonText);

        // A manifest URL on the stub with nothing behind it fails the check, but a client is
        // installed, so play is still allowed and the status says it is offline.
        vm.ManifestUrlInput = stub.Url + "/nothing/version.json";
        await vm.CheckForUpdatesAsync(false);
        Assert.Equal("PLAY", vm.PrimaryButtonText);
        Assert.StartsWith("Offline mode", vm.StatusMessage);

        // Same missing manifest, but an empty install directory: there is nothing to play and
        // nothing to fetch, so the button reads COMING SOON.
        vm.InstallDirInput = TestApp.TempDir("empty");
        await vm.CheckForUpdatesAsync(false);
        Assert.Equal("COMING SOON", vm.PrimaryButtonText);

        // An address the check cannot connect to gives an error state instead, with RETRY and the
        // server marked OFFLINE.
        vm.ManifestUrlInput = "http://127.0.0.1:1/version.json";
        await vm.CheckForUpdatesAsync(false);
        Assert.Equal("RETRY", vm.PrimaryButtonText);
        Assert.True(vm.IsErrorState);
        Assert.Equal("OFFLINE", vm.ServerStatusWord);
    }

    [AvaloniaFact]
    public async Task Incremental_install_fetches_only_what_differs_and_repair_restores_a_damaged_file()
    {
        await using var stub = new Stub();
        var game = TestApp.TempDir("game");
        var vm = await stub.SignedIn(game);
        // Before installing, the status counts two files in the 0.1.7 file manifest; installing
        // checks them and writes version.txt.
        Assert.StartsWith("CALRETIA v0.1.7 — 2 files", vm.StatusMessage);
        await vm.PrimaryActionAsync();
        Assert.Equal("Client verified — Ready to play", vm.StatusMessage);
        Assert.Equal("0.1.7", File.ReadAllText(Path.Combine(game, "version.txt")));
        var readme = Path.Combine(game, "CALRETIA_Data", "readme.txt");
        var original = File.ReadAllText(readme);

        // Overwriting one file makes only its content differ, so the next check plans a patch of
        // exactly that file rather than a full download.
        File.WriteAllText(readme, "damaged");
        await vm.CheckForUpdatesAsync(false);
        Assert.StartsWith("CALRETIA v0.1.7 — Patch 1 files", vm.StatusMessage);

        // Repair fetches the file again and restores the published content, leaving the client
        // ready to play.
        await vm.RepairOrReinstallAsync();
        Assert.Equal(original, File.ReadAllText(readme));
        Assert.Equal("PLAY", vm.PrimaryButtonText);
    }

    [AvaloniaFact]
    public async Task A_patch_whose_blob_is_missing_ends_in_error_and_retry()
    {
        await using var stub = new Stub();
        // Deleting one of the published blobs makes its fetch answer 404 partway through the
        // install.
        File.Delete(Path.Combine(stub.Release, "client", "blobs", "38f2575fc2c2559eb1769d36b1755ac2d8ec1cbeb0973b88b80cebecbdf19018"));
        var vm = await stub.SignedIn();
        var install = vm.PrimaryActionAsync();
        // The UI thread stays busy, as while it renders, until the blob's 404 has come back.
        Thread.Sleep(500);
        await install;
        // Runs the work queued on the UI thread, so the asserts see the final error state.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal("RETRY", vm.PrimaryButtonText);
        Assert.False(vm.IsDownloadingOrPaused);
        // The status is "Update failed: " followed by the HTTP error's message.
        Assert.Equal("Update failed: Response status code does not indicate success: 404 (Not Found).", vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task Full_archive_install_ends_ready_and_play_starts_the_game()
    {
        await using var stub = new Stub();
        // Without file manifests the install goes through the single full archive.
        DropFileManifests(stub);
        var game = TestApp.TempDir("game");
        var vm = await stub.SignedIn(game);
        await vm.PrimaryActionAsync();
        Assert.Equal("PLAY", vm.PrimaryButtonText);
        Assert.Equal("0.1.7", File.ReadAllText(Path.Combine(game, "version.txt")));

        // Once the client is installed, the primary action launches the game; with
        // AutoCloseOnLaunch on, the view model must also raise RequestCloseWindow.
        var closed = false;
        vm.RequestCloseWindow += () => closed = true;
        vm.AutoCloseOnLaunch = true;
        await vm.PrimaryActionAsync();
        // The launch counts as done when started.log appears in the install directory.
        await TestApp.Until(() => File.Exists(Path.Combine(game, "started.log")));
        Assert.True(closed);
    }

    [AvaloniaFact]
    public async Task Download_pauses_resumes_cancels_to_a_checkpoint_and_deletes_its_cache()
    {
        await using var stub = new Stub();
        DropFileManifests(stub);
        // Builds a 3 MiB archive of random, uncompressed bytes, so the download cannot shrink and
        // lasts long enough to pause partway.
        var zipPath = Path.Combine(stub.Release, "client", "big.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        await using (var entry = zip.CreateEntry("CALRETIA_Data/big.bin", CompressionLevel.NoCompression).Open())
            entry.Write(RandomNumberGenerator.GetBytes(3 * 1024 * 1024));
        var versionPath = Path.Combine(stub.Release, "version.json");
        // Rewrites version.json so this platform's full-archive entry points to big.zip, with its
        // real size and lowercase SHA-256 hex.
        var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(versionPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        manifest.Platforms[new UpdaterService().Platform] = new PlatformEntry
        {
            Url = "client/big.zip", Size = new FileInfo(zipPath).Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zipPath))).ToLowerInvariant(),
        };
        File.WriteAllText(versionPath, JsonSerializer.Serialize(manifest));

        var game = TestApp.TempDir("game");
        var vm = await stub.SignedIn(game);
        // A limit of 1, in the same unit as DownloadSpeedLimitMb, spreads the 3 MiB download over
        // several seconds.
        vm.SetSpeedPreset(1);
        var partial = Path.Combine(game, ".calretia-cache", "client.partial");
        var install = vm.PrimaryActionAsync();
        // Waits until the download is running and the partial file under .calretia-cache holds
        // some bytes.
        await TestApp.Until(() => vm.PrimaryButtonText == "PAUSE" && File.Exists(partial) && new FileInfo(partial).Length > 0);

        // Pressing the primary button while it reads PAUSE pauses the download.
        await vm.PrimaryActionAsync();
        Assert.Equal("RESUME", vm.PauseButtonText);
        // The first delay lets any write in progress finish; after that, the partial file must not
        // grow during the next 500 ms.
        await Task.Delay(300);
        var held = new FileInfo(partial).Length;
        await Task.Delay(500);
        Assert.Equal(held, new FileInfo(partial).Length);

        // Resuming must make the file grow again; cancelling then keeps the partial file as a
        // checkpoint, so the button offers RESUME.
        vm.TogglePause();
        await TestApp.Until(() => new FileInfo(partial).Length > held);
        vm.CancelDownload();
        await install;
        Assert.True(vm.HasIncompleteDownload);
        Assert.Equal("RESUME", vm.PrimaryButtonText);
        Assert.StartsWith("Stopped at ", vm.StatusMessage);

        // Deleting the checkpoint removes the whole cache folder and returns to a fresh DOWNLOAD.
        await vm.DeleteIncompleteDownloadAsync();
        Assert.False(Directory.Exists(Path.Combine(game, ".calretia-cache")));
        Assert.Equal("DOWNLOAD", vm.PrimaryButtonText);
    }

    [Fact]
    public async Task Self_update_is_not_offered_without_a_newer_launcher()
    {
        await using var stub = new Stub();
        var updater = new UpdaterService();
        // The stub's version.json has no launcher section, so the channel is reported missing.
        Assert.True((await updater.CheckSelfUpdateAsync(stub.ManifestUrl)).ChannelMissing);

        var versionPath = Path.Combine(stub.Release, "version.json");
        // Trims the closing brace of the JSON and appends a launcher section whose latest equals
        // the running launcher version; a channel that is present but equal needs no update.
        File.WriteAllText(versionPath, File.ReadAllText(versionPath).TrimEnd().TrimEnd('}') +
            $$""", "launcher": { "latest": "{{UpdaterService.CurrentLauncherVersion}}", "platforms": { "{{updater.Platform}}": { "url": "l.bin" } } } }""");
        var same = await updater.CheckSelfUpdateAsync(stub.ManifestUrl);
        Assert.False(same.NeedsUpdate);
        Assert.False(same.ChannelMissing);
    }

    [Fact]
    public async Task Headless_check_and_install_return_exit_codes()
    {
        await using var stub = new Stub();
        var game = TestApp.TempDir("game");
        stub.NewViewModel();
        var updater = new UpdaterService();
        updater.SaveConfig(new LauncherConfig { InstallDirectory = game });
        // Only the file manifest is published, with no full archive to fall back to.
        File.WriteAllText(Path.Combine(stub.Release, "version.json"), """{ "latest": "0.1.7" }""");
        File.WriteAllText(Path.Combine(stub.Release, "client", updater.Platform, "latest.json"),
            """{ "clientVersion": "0.1.7", "fileManifestUrl": "client/0.1.7/manifest.json" }""");

        // Exit code 10 from --check means an update is due, since the empty install directory
        // lacks 0.1.7; after --no-launch installs it, the same check returns 0.
        Assert.Equal(10, await UpdaterService.RunHeadlessAsync(["--headless", "--check"]));
        Assert.Equal(0, await UpdaterService.RunHeadlessAsync(["--headless", "--no-launch"]));
        Assert.Equal(0, await UpdaterService.RunHeadlessAsync(["--headless", "--check"]));
        // The environment variable overrides the configured manifest URL; with that server
        // unreachable, a check on an installed client still returns 0.
        Environment.SetEnvironmentVariable("CALRETIA_MANIFEST_URL", "http://127.0.0.1:1/version.json");
        Assert.Equal(0, await UpdaterService.RunHeadlessAsync(["--headless", "--check", "--no-launch"]));
        // The variable is still set here, so an empty install with an unreachable server returns
        // 1.
        updater.SaveConfig(new LauncherConfig { InstallDirectory = TestApp.TempDir("empty") });
        Assert.Equal(1, await UpdaterService.RunHeadlessAsync(["--headless", "--check"]));
    }
}
