using Calretia.Launcher.Models;

namespace Calretia.Launcher.Services;

/// <summary>
/// Fetches the blobs of the files to patch into the staging folder, one after another, through
/// UpdaterService's download loop, so the pause gate, the speed limit and the cancellation token
/// hold for each of them.
/// </summary>
public sealed class BlobDownloader
{
    public async Task DownloadBlobsAsync(
        HttpClient http,
        Uri baseUri,
        IReadOnlyList<ClientFileEntry> files,
        string installDir,
        string stagingDir,
        Action<PatchProgressInfo> onProgress,
        DownloadPauseGate? pauseGate,
        double speedLimitMbPerSec,
        CancellationToken ct)
    {
        var total = files.Sum(f => f.Size);
        long fetched = 0;
        var speed = 0.0;

        void Report(int done, long received) => onProgress?.Invoke(new PatchProgressInfo
        {
            FilesDone = done,
            FilesTotal = files.Count,
            BytesReceived = received,
            TotalBytes = total,
            SpeedMbPerSec = speed,
        });

        Report(0, 0);
        for (var i = 0; i < files.Count; i++)
        {
            var target = InstallDiff.ToLocalPath(stagingDir, files[i].Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var (done, before) = (i, fetched);
            await UpdaterService.DownloadAsync(http, new Uri(baseUri, files[i].Blob), target, files[i].Size,
                p =>
                {
                    speed = p.SpeedMbPerSec;
                    Report(done, before + p.BytesReceived);
                },
                pauseGate, speedLimitMbPerSec, ct);
            fetched += files[i].Size;
            Report(i + 1, fetched);
        }
    }
}
