using System.Text.Json;
using Calretia.Launcher.Models;

namespace Calretia.Launcher.Services;

/// <summary>
/// Commits staged patch files into the live install: every staged file is checked against the
/// manifest before any live file is touched, then moved in; orphans are deleted, and version.txt
/// and the meta manifest.json record what is installed.
/// </summary>
public sealed class AtomicInstaller
{
    public string GetStagingDir(string installDir) => Path.Combine(installDir, ".calretia-staging");

    public string GetMetaDir(string installDir) => Path.Combine(installDir, ".calretia-meta");

    public async Task CommitAsync(
        string installDir,
        string stagingDir,
        ClientFileManifest manifest,
        IReadOnlyList<ClientFileEntry> staged,
        IReadOnlyList<string> orphans,
        Action<string> onMessage,
        CancellationToken ct)
    {
        for (var i = 0; i < staged.Count; i++)
        {
            onMessage?.Invoke($"Verifying {i + 1}/{staged.Count}: {staged[i].Path}");
            var path = InstallDiff.ToLocalPath(stagingDir, staged[i].Path);
            if (!File.Exists(path)
                || !string.Equals(await UpdaterService.Sha256Async(path, ct), staged[i].Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"SHA-256 mismatch for {staged[i].Path}; the installed client was left untouched.");
        }

        ct.ThrowIfCancellationRequested();
        onMessage?.Invoke($"Installing {staged.Count} files...");
        foreach (var file in staged)
        {
            var live = InstallDiff.ToLocalPath(installDir, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(live)!);
            File.Move(InstallDiff.ToLocalPath(stagingDir, file.Path), live, overwrite: true);
        }

        if (orphans.Count > 0)
            onMessage?.Invoke($"Removing {orphans.Count} obsolete files...");
        foreach (var path in orphans.Select(o => InstallDiff.ToLocalPath(installDir, o)).Where(File.Exists))
            File.Delete(path);

        onMessage?.Invoke($"Recording client v{manifest.ClientVersion}...");
        await File.WriteAllTextAsync(Path.Combine(installDir, "version.txt"), manifest.ClientVersion, ct);
        Directory.CreateDirectory(GetMetaDir(installDir));
        await File.WriteAllTextAsync(Path.Combine(GetMetaDir(installDir), "manifest.json"),
            JsonSerializer.Serialize(manifest, UpdaterService.JsonOptions), ct);
    }
}
