using System.Diagnostics;
using Calretia.Launcher.Models;

namespace Calretia.Launcher.Services;

/// <summary>
/// Fetches the blobs of the files to patch into the staging folder, one after another, under the
/// pause gate, the speed limit and the cancellation token.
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
        var buffer = new byte[64 * 1024];
        var sw = Stopwatch.StartNew();
        long received = 0, bytesThisWindow = 0, windowStartMs = 0, lastReportMs = -100;
        var speed = 0.0;

        void Report(int done) => onProgress?.Invoke(new PatchProgressInfo
        {
            FilesDone = done,
            FilesTotal = files.Count,
            BytesReceived = received,
            TotalBytes = total,
            SpeedMbPerSec = speed,
        });

        Report(0);
        for (var i = 0; i < files.Count; i++)
        {
            var target = InstallDiff.ToLocalPath(stagingDir, files[i].Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var response = await http.GetAsync(new Uri(baseUri, files[i].Blob), HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            await using var src = await response.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(target);

            while (true)
            {
                if (pauseGate is not null)
                    await pauseGate.WaitIfPausedAsync(ct);

                var n = await src.ReadAsync(buffer, ct);
                if (n <= 0)
                    break;

                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                received += n;
                bytesThisWindow += n;

                var elapsedSec = (sw.ElapsedMilliseconds - windowStartMs) / 1000.0;
                if (speedLimitMbPerSec > 0.05)
                {
                    var aheadMs = (bytesThisWindow / (speedLimitMbPerSec * 1024 * 1024) - elapsedSec) * 1000;
                    if (aheadMs > 4)
                        await Task.Delay((int)Math.Min(1000, aheadMs), ct);
                }

                var now = sw.ElapsedMilliseconds;
                if (now - lastReportMs < 100)
                    continue;
                speed = bytesThisWindow / (1024.0 * 1024.0) / Math.Max(0.05, (now - windowStartMs) / 1000.0);
                lastReportMs = now;
                if (now - windowStartMs >= 1000)
                {
                    windowStartMs = now;
                    bytesThisWindow = 0;
                }

                Report(i);
            }

            Report(i + 1);
        }
    }
}
