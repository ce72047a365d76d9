/*
 * Tests the launcher's update pipeline in stages. The stages are: the diff between the files on
 * disk, the last recorded manifest and a new manifest; the commit that moves staged files into the
 * install; blob downloads with pausing and cancelling; and resuming a partly downloaded full
 * archive. Manifests are either built in code from text, with sizes and hashes computed as for
 * real files, or read from the sample release served by Stub. Each test works in its own temporary
 * folders from TestApp.TempDir.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calretia.Launcher.Models;
using Calretia.Launcher.Services;

namespace Calretia.Launcher.Tests;

public class PipelineTests
{
    /// <summary>
    /// Describes a file whose content is the given text, using its size in UTF-8 bytes and its
    /// lowercase hex SHA-256. So an entry for "same" matches a file written with "same".
    /// </summary>
    private static ClientFileEntry Entry(string path, string text) => new()
    {
        Path = path,
        Size = Encoding.UTF8.GetByteCount(text),
        Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant(),
        Blob = "blobs/" + path,
    };

    private static void Write(string dir, string path, string text)
    {
        // Creates parent folders first, so nested paths such as new/file.txt can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
        File.WriteAllText(Path.Combine(dir, path), text);
    }

    [Fact]
    public async Task Diff_fetches_missing_and_changed_files_and_lists_orphans_of_the_last_install()
    {
        var dir = TestApp.TempDir("diff");
        Write(dir, "same.txt", "same");
        Write(dir, "sized.txt", "old size");
        Write(dir, "hashed.txt", "abcd");
        // The previous manifest, stored under .calretia-meta, is what orphans are judged against.
        var previous = new ClientFileManifest { ClientVersion = "1.0", Files = [Entry("same.txt", "same"), Entry("gone/old.txt", "x")] };
        Write(dir, ".calretia-meta/manifest.json", JsonSerializer.Serialize(previous));
        var manifest = new ClientFileManifest
        {
            ClientVersion = "1.1",
            Files = [Entry("same.txt", "same"), Entry("sized.txt", "new"), Entry("hashed.txt", "wxyz"), Entry("new/file.txt", "n")],
        };

        // same.txt matches. sized.txt holds 8 bytes against 3 expected. hashed.txt has the right
        // size of 4 but another hash. new/file.txt is missing. So three files are fetched, in
        // manifest order.
        var diff = await InstallDiff.ComputeAsync(dir, manifest, forceRepair: false, CancellationToken.None);
        Assert.Equal(["sized.txt", "hashed.txt", "new/file.txt"], diff.ToFetch.Select(f => f.Path));
        // The byte total is the sum of the manifest sizes of the fetched entries: 3 for "new", 4
        // for "wxyz" and 1 for "n".
        Assert.Equal(3 + 4 + 1, diff.BytesToFetch);
        // gone/old.txt counts as an orphan because the last manifest listed it and the new one
        // does not, even though it is not on disk.
        Assert.Equal(["gone/old.txt"], diff.Orphans);

        var repair = await InstallDiff.ComputeAsync(dir, manifest, forceRepair: true, CancellationToken.None);
        // Forced repair fetches all four entries, including the unchanged same.txt.
        Assert.Equal(4, repair.ToFetch.Count);
    }

    [Fact]
    public async Task Commit_refuses_a_staged_file_whose_hash_differs_and_leaves_the_install_untouched()
    {
        var dir = TestApp.TempDir("commit");
        var installer = new AtomicInstaller();
        var staging = installer.GetStagingDir(dir);
        Write(dir, "game.bin", "live");
        // The staged file's hash differs from the manifest's hash of "expected".
        Write(staging, "game.bin", "tampered");
        var manifest = new ClientFileManifest { ClientVersion = "2.0", Files = [Entry("game.bin", "expected")] };

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            installer.CommitAsync(dir, staging, manifest, manifest.Files, [], _ => { }, CancellationToken.None));
        // The failed commit left the live file as it was and wrote no version.txt.
        Assert.Equal("live", File.ReadAllText(Path.Combine(dir, "game.bin")));
        Assert.False(File.Exists(Path.Combine(dir, "version.txt")));
    }

    [Fact]
    public async Task Commit_moves_staged_files_in_removes_orphans_and_records_the_version()
    {
        var dir = TestApp.TempDir("commit");
        var installer = new AtomicInstaller();
        var staging = installer.GetStagingDir(dir);
        Write(dir, "old/orphan.txt", "bye");
        Write(staging, "data/game.bin", "expected");
        var manifest = new ClientFileManifest { ClientVersion = "2.0", Files = [Entry("data/game.bin", "expected")] };
        var messages = new List<string>();

        // The orphan list is passed in, so the commit deletes old/orphan.txt while moving the
        // staged file in.
        await installer.CommitAsync(dir, staging, manifest, manifest.Files, ["old/orphan.txt"], messages.Add, CancellationToken.None);

        Assert.Equal("expected", File.ReadAllText(Path.Combine(dir, "data", "game.bin")));
        Assert.False(File.Exists(Path.Combine(dir, "old", "orphan.txt")));
        Assert.Equal("2.0", File.ReadAllText(Path.Combine(dir, "version.txt")));
        // The new manifest is recorded in the meta folder, where a later diff reads it.
        Assert.Contains("data/game.bin", File.ReadAllText(Path.Combine(installer.GetMetaDir(dir), "manifest.json")));
        Assert.NotEmpty(messages);
    }

    [Fact]
    public async Task Blob_download_waits_while_paused_goes_on_after_resume_and_stops_on_cancel()
    {
        await using var stub = new Stub();
        var manifest = JsonSerializer.Deserialize<ClientFileManifest>(
            File.ReadAllText(Path.Combine(stub.Release, "client", "0.1.7", "manifest.json")), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        var staging = TestApp.TempDir("staging");
        using var http = new HttpClient();
        var gate = new DownloadPauseGate();
        var reports = new List<PatchProgressInfo>();
        // The gate is paused before the download starts, so the run must still be waiting 300 ms
        // later.
        gate.Pause();

        var run = new BlobDownloader().DownloadBlobsAsync(http, new Uri(stub.ManifestUrl), manifest.Files, staging, staging,
            reports.Add, gate, 0, CancellationToken.None);
        await Task.Delay(300);
        Assert.False(run.IsCompleted);
        gate.Resume();
        await run;
        // Every manifest file exists at its local path under staging.
        Assert.All(manifest.Files, f => Assert.True(File.Exists(InstallDiff.ToLocalPath(staging, f.Path))));
        // The last progress report reaches 100.
        Assert.Equal(100, reports[^1].Percent);

        using var cts = new CancellationTokenSource();
        // The second run starts paused and is cancelled while waiting. ThrowsAnyAsync also accepts
        // derived exceptions such as TaskCanceledException.
        gate.Pause();
        var cancelled = new BlobDownloader().DownloadBlobsAsync(http, new Uri(stub.ManifestUrl), manifest.Files, staging, staging,
            _ => { }, gate, 0, cts.Token);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
    }

    [Fact]
    public async Task Full_archive_resumes_from_its_checkpoint_of_the_same_version_only()
    {
        await using var stub = new Stub();
        var updater = new UpdaterService();
        var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(stub.Release, "version.json")),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        // Picks the entry for the platform UpdaterService reports.
        var entry = manifest.Platforms[updater.Platform];
        var zip = File.ReadAllBytes(Path.Combine(stub.Release, entry.Url!));
        var dir = TestApp.TempDir("archive");
        var cache = updater.GetDownloadCacheDir(dir);
        Directory.CreateDirectory(cache);
        // A partial file holding the first 200 bytes, plus a checkpoint saying 200 bytes were
        // written for version 0.1.7, make up the resumable state.
        File.WriteAllBytes(Path.Combine(cache, "client.partial"), zip[..200]);
        File.WriteAllText(Path.Combine(cache, "client.partial.json"), JsonSerializer.Serialize(new DownloadCheckpoint
        {
            Version = "0.1.7", Url = entry.Url, Sha256 = entry.Sha256!, ExpectedSize = entry.Size, BytesWritten = 200,
        }));

        // Percent uses integer division. With a 4000-byte archive, 200 * 100 / 4000 = 5.
        Assert.Equal(200 * 100 / zip.Length, updater.TryGetIncompleteDownload(dir, "0.1.7", entry)!.Percent);
        // A checkpoint for another version is not offered.
        Assert.Null(updater.TryGetIncompleteDownload(dir, "0.1.6", entry));

        var phases = new List<string>();
        await updater.InstallAsync(stub.ManifestUrl, entry, "0.1.7", dir, (_, m) => phases.Add(m), null);
        // The install resumes from the checkpoint, and the first phase message says so.
        Assert.StartsWith("Resuming download v0.1.7", phases[0]);
        Assert.Equal("0.1.7", File.ReadAllText(Path.Combine(dir, "version.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "CALRETIA.x86_64")));
        // After a finished install, the download cache folder is removed.
        Assert.False(Directory.Exists(cache));
    }
}
