using System.Text.Json;
using Calretia.Launcher.Models;

namespace Calretia.Launcher.Services;

/// <summary>
/// Compares a client file manifest with what is on disk and with the manifest that was installed
/// last, which AtomicInstaller keeps in its meta folder.
/// </summary>
public static class InstallDiff
{
    /// <summary>
    /// Files missing locally or whose size or SHA-256 differ (every file when forceRepair is set),
    /// and files of the previous install that the new manifest no longer lists.
    /// </summary>
    public static async Task<InstallDiffResult> ComputeAsync(
        string installDir, ClientFileManifest manifest, bool forceRepair, CancellationToken ct)
    {
        var result = new InstallDiffResult();
        foreach (var file in manifest.Files)
        {
            var local = ToLocalPath(installDir, file.Path);
            if (forceRepair
                || !File.Exists(local)
                || new FileInfo(local).Length != file.Size
                || !string.Equals(await UpdaterService.Sha256Async(local, ct), file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                result.ToFetch.Add(file);
                result.BytesToFetch += file.Size;
            }
        }

        var previousPath = Path.Combine(new AtomicInstaller().GetMetaDir(installDir), "manifest.json");
        if (File.Exists(previousPath))
        {
            var previous = JsonSerializer.Deserialize<ClientFileManifest>(await File.ReadAllTextAsync(previousPath, ct), UpdaterService.JsonOptions);
            var kept = manifest.Files.Select(f => ToLocalPath(installDir, f.Path)).ToHashSet();
            result.Orphans.AddRange(previous?.Files.Select(f => f.Path)
                .Where(p => !kept.Contains(ToLocalPath(installDir, p))) ?? []);
        }

        return result;
    }

    /// <summary>Manifest paths use '/' whatever the platform.</summary>
    public static string ToLocalPath(string installDir, string relativePath) =>
        Path.Combine(installDir, relativePath.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
}

public sealed class InstallDiffResult
{
    public List<ClientFileEntry> ToFetch { get; } = new();
    public List<string> Orphans { get; } = new();
    public long BytesToFetch { get; set; }
}
