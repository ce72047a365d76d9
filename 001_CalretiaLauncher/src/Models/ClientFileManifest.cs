namespace Calretia.Launcher.Models;

/// <summary>
/// client/&lt;platform&gt;/latest.json: the newest client release and where its file manifest lies.
/// </summary>
public sealed class ClientLatestInfo
{
    public string ClientVersion { get; set; } = string.Empty;
    public string? ReleasedAt { get; set; }
    public string? Notes { get; set; }
    public string FileManifestUrl { get; set; } = string.Empty;
    public string? LegacyZipUrl { get; set; }
}

/// <summary>
/// Every file of one client release.
/// </summary>
public sealed class ClientFileManifest
{
    public string ClientVersion { get; set; } = string.Empty;
    public List<ClientFileEntry> Files { get; set; } = new();
}

/// <summary>
/// One client file: its path inside the install, size, SHA-256 and blob location relative to
/// version.json.
/// </summary>
public sealed class ClientFileEntry
{
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string Blob { get; set; } = string.Empty;
}
