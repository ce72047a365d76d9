using System.Net;
using System.Text.Json;
using Calretia.Launcher.Models;

namespace Calretia.Launcher.Services;

/// <summary>
/// Reads the incremental release files that sit beside version.json:
/// client/&lt;platform&gt;/latest.json names the newest client and its file manifest, both found
/// relative to the manifest URL.
/// </summary>
public sealed class ManifestClient
{
    /// <summary>
    /// Null when the server publishes no incremental release for the platform, so the caller falls
    /// back to the full-archive entries of version.json.
    /// </summary>
    public async Task<ClientLatestInfo?> TryFetchLatestAsync(
        HttpClient http, string manifestUrl, string platform, CancellationToken ct)
    {
        using var response = await http.GetAsync(new Uri(new Uri(manifestUrl), $"client/{platform}/latest.json"), ct);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Forbidden or HttpStatusCode.Gone)
            return null;
        response.EnsureSuccessStatusCode();

        var latest = JsonSerializer.Deserialize<ClientLatestInfo>(await response.Content.ReadAsStringAsync(ct), UpdaterService.JsonOptions);
        return string.IsNullOrWhiteSpace(latest?.ClientVersion) || string.IsNullOrWhiteSpace(latest.FileManifestUrl)
            ? null
            : latest;
    }

    public async Task<ClientFileManifest> FetchFileManifestAsync(
        HttpClient http, string manifestUrl, ClientLatestInfo latest, CancellationToken ct)
    {
        var json = await http.GetStringAsync(new Uri(new Uri(manifestUrl), latest.FileManifestUrl), ct);
        var manifest = JsonSerializer.Deserialize<ClientFileManifest>(json, UpdaterService.JsonOptions)
            ?? throw new InvalidDataException("Client file manifest is empty.");
        if (string.IsNullOrWhiteSpace(manifest.ClientVersion))
            manifest.ClientVersion = latest.ClientVersion;
        return manifest;
    }
}
