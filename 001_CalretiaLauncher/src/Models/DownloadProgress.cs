namespace Calretia.Launcher.Models;

/// <summary>
/// A full-archive download left on disk, as far as its checkpoint and partial file tell.
/// </summary>
public sealed class IncompleteDownloadInfo
{
    public string Version { get; init; } = string.Empty;
    public long BytesWritten { get; init; }
    public long ExpectedSize { get; init; }
    public int Percent => DownloadProgressInfo.ToPercent(BytesWritten, ExpectedSize);
}

public sealed class DownloadProgressInfo
{
    public long BytesReceived { get; init; }
    public long TotalBytes { get; init; }
    public double SpeedMbPerSec { get; init; }
    public int Percent => ToPercent(BytesReceived, TotalBytes);

    internal static int ToPercent(long done, long total) =>
        total <= 0 ? 0 : (int)Math.Clamp(done * 100 / total, 0, 100);
}

/// <summary>
/// Progress of an incremental patch; without a byte total the file count gives the percent.
/// </summary>
public sealed class PatchProgressInfo
{
    public int FilesDone { get; init; }
    public int FilesTotal { get; init; }
    public long BytesReceived { get; init; }
    public long TotalBytes { get; init; }
    public double SpeedMbPerSec { get; init; }
    public int Percent => TotalBytes > 0
        ? DownloadProgressInfo.ToPercent(BytesReceived, TotalBytes)
        : DownloadProgressInfo.ToPercent(FilesDone, FilesTotal);
}

/// <summary>
/// client.partial.json: what the partial archive beside it belongs to and how far it got.
/// </summary>
public sealed class DownloadCheckpoint
{
    public string Version { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public string? Url { get; set; }
    public long ExpectedSize { get; set; }
    public long BytesWritten { get; set; }
}
