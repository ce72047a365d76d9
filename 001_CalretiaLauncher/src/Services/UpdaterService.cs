/*
 * Finds, downloads, checks and installs game client builds described by a remote JSON manifest,
 * starts the installed client, and replaces the running launcher with a newer build.
 * CheckForUpdatesAsync first asks ManifestClient for a per-file release and compares it with local
 * files through InstallDiff. When no per-file release exists, it falls back to a single archive
 * entry in the manifest. InstallAsync then either patches changed files through BlobDownloader and
 * AtomicInstaller, or resumes a ranged archive download kept beside a JSON checkpoint, hashes it,
 * extracts it into staging and copies it over the install folder. Self-update downloads and hashes
 * a new binary in the temp folder, then hands the swap to a detached script that waits for this
 * process to exit.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calretia.Launcher.Models;

namespace Calretia.Launcher.Services;

/// <summary>
/// Off-kernel update + launcher self-update. Manifest-driven, cross-platform.
///
/// Flow (client):
///   1) GET version.json
///   2) If installed != latest -> download exactly one archive for this OS/arch
///   3) Verify SHA-256, extract, atomic copy over install dir
///   4) Write version.txt, start native client binary
///
/// Flow (self-update):
///   1) Download new launcher archive/binary to temp
///   2) Verify SHA-256
///   3) Detached helper replaces the running app bundle / binary, then relaunches
/// </summary>
public sealed class UpdaterService
{
    /// <summary>Default location of the download manifest.</summary>
    public const string DefaultManifestUrl = "https://game.example/downloads/version.json";
    /// <summary>Default community landing page.</summary>
    public const string DefaultDiscordUrl = "https://game.example";

    /// <summary>
    /// The install folder's record of the last fully applied client version. ReadInstalledVersion
    /// reads it, and both install paths write it only after the files are in place.
    /// </summary>
    private const string VersionFile = "version.txt";
    private const string ConfigFile = "launcher.json";
    /// <summary>
    /// Cache folder inside the install directory. It holds the archive's partial bytes and their
    /// checkpoint JSON, under the two names that follow.
    /// </summary>
    private const string CacheDirName = ".calretia-cache";
    private const string PartialFileName = "client.partial";
    private const string CheckpointFileName = "client.partial.json";
    /// <summary>
    /// The checkpoint is rewritten after every 2 × 1024 × 1024 = 2,097,152 bytes added to the
    /// partial file, so an interruption loses at most about that much resumable progress.
    /// </summary>
    private const long CheckpointFlushBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Shared by config, checkpoint and manifest JSON. Case-insensitive names let keys with
    /// different casing still bind.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// One helper of each kind per service. Only the incremental check and install paths use them.
    /// </summary>
    private readonly ManifestClient _manifestClient = new();
    private readonly BlobDownloader _blobDownloader = new();
    private readonly AtomicInstaller _atomicInstaller = new();

    /// <summary>
    /// Folder the launcher runs from. It is the second place LoadConfig looks, and the preferred
    /// config and game folder when it is writable.
    /// </summary>
    public string LauncherDir { get; } = AppContext.BaseDirectory;
    /// <summary>Writable launcher config + cache directory (survives launcher reinstall / AppImage location).</summary>
    public string ConfigDir { get; }
    /// <summary>Writable default folder for game build downloads.</summary>
    public string DefaultGameInstallDir { get; }
    /// <summary>
    /// Recomputed on every access. It is the key looked up in the manifest platform maps and it
    /// selects the executable layout.
    /// </summary>
    public string Platform => DetectPlatform();

    public UpdaterService()
    {
        // Both resolvers probe by writing a file, so resolving them may also create LauncherDir.
        ConfigDir = ResolveConfigDir(LauncherDir);
        DefaultGameInstallDir = ResolveDefaultGameInstallDir(LauncherDir);
        // Creation failures are swallowed here; later writes into these folders raise their own
        // errors.
        try { Directory.CreateDirectory(ConfigDir); } catch { /* ignore */ }
        try { Directory.CreateDirectory(DefaultGameInstallDir); } catch { /* ignore */ }
    }

    public LauncherConfig LoadConfig()
    {
        // Starts empty and is filled with defaults below when no file loads.
        var config = new LauncherConfig();
        // Tries the config directory first, then the launcher folder. Distinct drops the second
        // path when both are the same, ignoring case. The first file that parses to a non-null
        // object wins, and later files are not read.
        foreach (var path in new[] { Path.Combine(ConfigDir, ConfigFile), Path.Combine(LauncherDir, ConfigFile) }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(path)) continue;
            // Only JsonException is caught, so a read failure such as access denied reaches the
            // caller.
            try
            {
                var loaded = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), JsonOptions);
                if (loaded is not null)
                {
                    config = loaded;
                    break;
                }
            }
            catch (JsonException)
            {
                // Ignore corrupt config file; fall back to defaults.
            }
        }

        // The environment variable, after trimming, overrides any manifest URL from the file. This
        // lets a different server be used without editing config.
        var env = Environment.GetEnvironmentVariable("CALRETIA_MANIFEST_URL");
        if (!string.IsNullOrWhiteSpace(env))
            config.ManifestUrl = env.Trim();

        // Blank values take built-in defaults, including a default selected character id further
        // down.
        if (string.IsNullOrWhiteSpace(config.ManifestUrl))
            config.ManifestUrl = DefaultManifestUrl;

        if (string.IsNullOrWhiteSpace(config.DiscordUrl))
            config.DiscordUrl = DefaultDiscordUrl;

        if (string.IsNullOrWhiteSpace(config.SelectedCharacterId))
            config.SelectedCharacterId = "celesti";

        return config;
    }

    public void SaveConfig(LauncherConfig config)
    {
        // The primary write is not guarded, so an IO failure here reaches the caller. The mirror
        // below is only attempted and its errors are ignored.
        Directory.CreateDirectory(ConfigDir);
        var primary = Path.Combine(ConfigDir, ConfigFile);
        var json = JsonSerializer.Serialize(config, JsonOptions);
        File.WriteAllText(primary, json);

        // Portable installs: mirror next to the executable when that folder is writable.
        if (IsDirectoryWritable(LauncherDir) && !string.Equals(ConfigDir, LauncherDir, StringComparison.OrdinalIgnoreCase))
        {
            // Runs only when a probe file can be written in the launcher folder and that folder is
            // not already the config directory the primary write used.
            try { File.WriteAllText(Path.Combine(LauncherDir, ConfigFile), json); }
            catch { /* mirror only — primary already saved */ }
        }
    }

    /// <summary>Resolved absolute game install folder (validated + writable).</summary>
    public string ResolveInstallDir(LauncherConfig config)
    {
        // A blank setting means the default folder chosen at construction.
        if (string.IsNullOrWhiteSpace(config.InstallDirectory))
            return DefaultGameInstallDir;

        try
        {
            // A relative path resolves against the process's current directory. The writability
            // probe also creates the folder when it is missing. An unwritable folder or a
            // malformed path falls back to the default with no error.
            var full = Path.GetFullPath(config.InstallDirectory.Trim());
            if (!IsDirectoryWritable(full))
                return DefaultGameInstallDir;
            return full;
        }
        catch
        {
            return DefaultGameInstallDir;
        }
    }

    /// <summary>
    /// Creates the directory if it is missing, then writes and deletes a uniquely named probe file.
    /// Any exception, including one during creation, gives false. Calling it can therefore leave a
    /// new empty folder behind.
    /// </summary>
    public static bool IsDirectoryWritable(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var probe = Path.Combine(directory, $".calretia-write-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A writable launcher folder keeps its own config. Otherwise Linux and macOS use
    /// XDG_CONFIG_HOME, or ~/.config when it is unset, and Windows uses local application data,
    /// each with a product subfolder.
    /// </summary>
    private static string ResolveConfigDir(string launcherDir)
    {
        if (IsDirectoryWritable(launcherDir))
            return launcherDir;

        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var baseDir = !string.IsNullOrWhiteSpace(xdg)
                ? xdg
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            return Path.Combine(baseDir, "CALRETIA");
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CALRETIA");
    }

    /// <summary>
    /// Follows the same order as ResolveConfigDir but uses XDG_DATA_HOME, or ~/.local/share, on
    /// Linux and macOS. On Windows the game gets an extra subfolder under local application data,
    /// apart from the config.
    /// </summary>
    private static string ResolveDefaultGameInstallDir(string launcherDir)
    {
        if (IsDirectoryWritable(launcherDir))
            return launcherDir;

        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            var baseDir = !string.IsNullOrWhiteSpace(xdg)
                ? xdg
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            return Path.Combine(baseDir, "CALRETIA");
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CALRETIA",
            "Game");
    }

    /// <summary>
    /// Returns null for a missing file or one holding only whitespace, and CheckForUpdatesAsync
    /// treats null as not installed.
    /// </summary>
    public string? ReadInstalledVersion(string installDir)
    {
        var versionPath = Path.Combine(installDir, VersionFile);
        if (!File.Exists(versionPath))
            return null;
        var text = File.ReadAllText(versionPath).Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// True only when the platform-specific binary path exists. It checks neither version nor file
    /// integrity.
    /// </summary>
    public bool HasExecutable(string installDir) => FindGameExecutable(installDir, Platform) is not null;

    /// <summary>
    /// Uses its own client with a 5-second timeout. Because the relative URI begins with a slash,
    /// it replaces the manifest URL's whole path and probes /health at the host root. Any failure,
    /// including a timeout or cancellation, returns false instead of throwing.
    /// </summary>
    public async Task<bool> CheckServerHealthAsync(string manifestUrl, CancellationToken ct = default)
    {
        try
        {
            using var http = CreateHttp(TimeSpan.FromSeconds(5));
            var baseUri = new Uri(manifestUrl);
            var healthUri = new Uri(baseUri, "/health");
            using var response = await http.GetAsync(healthUri, ct);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<CheckResult> CheckForUpdatesAsync(
        string manifestUrl,
        string installDir,
        bool force = false,
        CancellationToken ct = default)
    {
        // Read before any network call, so every result, including the error branch, can report
        // the local version.
        var installed = ReadInstalledVersion(installDir);
        var exeExists = HasExecutable(installDir);

        // Started without awaiting, so the health probe runs alongside the manifest requests.
        // Every return path awaits it, so each result carries the health flag.
        var healthTask = CheckServerHealthAsync(manifestUrl, ct);

        try
        {
            using var http = CreateHttp(TimeSpan.FromSeconds(20));

            // A null result means there is no per-file release for this platform, and control
            // passes to the single-archive path further down.
            var latest = await _manifestClient.TryFetchLatestAsync(http, manifestUrl, Platform, ct);
            if (latest != null)
            {
                var fileManifest = await _manifestClient.FetchFileManifestAsync(http, manifestUrl, latest, ct);
                // Compares local files with the per-file manifest without forced repair. The
                // resulting file list and byte total decide the update flag and the reported patch
                // size.
                var diff = await InstallDiff.ComputeAsync(installDir, fileManifest, forceRepair: false, ct);
                // An update is needed when it is forced, when nothing is recorded as installed,
                // when the binary is missing, when the remote version is newer, or when any file
                // differs. For example, installed 1.2.0 and latest 1.2.0 with one changed file
                // still gives true.
                var needsInstall = force
                    || installed == null
                    || !exeExists
                    || IsNewer(latest.ClientVersion, installed)
                    || diff.ToFetch.Count > 0;

                // Fetches the classic manifest as well, so notes and per-platform archive entries
                // stay available. If that manifest is unavailable or empty, a minimal one is built
                // from the per-file release. A failure status other than 403, 404 or 410 throws
                // and reaches the catch below.
                var compat = await GetManifestAsync(http, manifestUrl, ct);
                var manifest = compat.Manifest;
                if (manifest == null || string.IsNullOrWhiteSpace(manifest.Latest))
                {
                    manifest = new Manifest
                    {
                        Latest = latest.ClientVersion,
                        ReleasedAt = latest.ReleasedAt,
                        Notes = latest.Notes,
                    };
                }
                else
                {
                    // The per-file release sets the version. Its notes and release date replace
                    // the manifest's only when they are not blank.
                    manifest.Latest = latest.ClientVersion;
                    if (!string.IsNullOrWhiteSpace(latest.Notes))
                        manifest.Notes = latest.Notes;
                    if (!string.IsNullOrWhiteSpace(latest.ReleasedAt))
                        manifest.ReleasedAt = latest.ReleasedAt;
                }

                // Uses the manifest's archive entry for this platform when there is one. Otherwise
                // it falls back to the release's legacy archive URL, sized by the incremental byte
                // total.
                PlatformEntry? entry = null;
                if (manifest.Platforms.TryGetValue(Platform, out var platformEntry))
                    entry = platformEntry;
                else if (!string.IsNullOrWhiteSpace(latest.LegacyZipUrl))
                    entry = new PlatformEntry { Url = latest.LegacyZipUrl, Size = diff.BytesToFetch };

                return new CheckResult
                {
                    Platform = Platform,
                    InstalledVersion = installed,
                    Manifest = manifest,
                    PlatformEntry = entry ?? new PlatformEntry { Url = latest.LegacyZipUrl, Size = diff.BytesToFetch },
                    NeedsUpdate = needsInstall,
                    ServerHealthy = await healthTask,
                    UseIncremental = true,
                    ClientLatest = latest,
                    FileManifest = fileManifest,
                    PatchBytesTotal = diff.BytesToFetch,
                    PatchFileCount = diff.ToFetch.Count,
                };
            }

            // Archive-only path: everything below comes from the classic manifest.
            var legacy = await GetManifestAsync(http, manifestUrl, ct);
            // A 403, 404 or 410 status, or an HTML body, means nothing is published yet. This is
            // reported as unavailable, not as an update.
            if (legacy.Unavailable)
            {
                return new CheckResult
                {
                    Platform = Platform,
                    InstalledVersion = installed,
                    NeedsUpdate = false,
                    ServerHealthy = await healthTask,
                    ClientUnavailable = true,
                    ErrorMessage = legacy.ErrorMessage ?? "Game client not published yet.",
                };
            }

            var manifestLegacy = legacy.Manifest;
            if (manifestLegacy is null || string.IsNullOrWhiteSpace(manifestLegacy.Latest))
            {
                return new CheckResult
                {
                    Platform = Platform,
                    InstalledVersion = installed,
                    NeedsUpdate = false,
                    ServerHealthy = await healthTask,
                    ClientUnavailable = true,
                    ErrorMessage = "Remote manifest is empty or invalid.",
                };
            }

            // A platform entry with no URL counts as no build published for this platform.
            if (!manifestLegacy.Platforms.TryGetValue(Platform, out var entryLegacy) ||
                string.IsNullOrWhiteSpace(entryLegacy.Url))
            {
                return new CheckResult
                {
                    Platform = Platform,
                    InstalledVersion = installed,
                    Manifest = manifestLegacy,
                    NeedsUpdate = false,
                    ServerHealthy = await healthTask,
                    ClientUnavailable = true,
                    ErrorMessage = $"No game build published for {Platform} yet.",
                };
            }

            // Same rules as the incremental path except the file diff, since an archive carries no
            // per-file data.
            var needsUpdateLegacy = force
                || installed == null
                || !exeExists
                || IsNewer(manifestLegacy.Latest, installed);

            return new CheckResult
            {
                Platform = Platform,
                InstalledVersion = installed,
                Manifest = manifestLegacy,
                PlatformEntry = entryLegacy,
                NeedsUpdate = needsUpdateLegacy,
                ServerHealthy = await healthTask,
                UseIncremental = false,
            };
        }
        catch (Exception ex)
        {
            // Any failure while fetching or diffing becomes a result. IsClientUnavailableError
            // separates a build that is not yet published from other errors, using the status code
            // or the message text.
            return new CheckResult
            {
                Platform = Platform,
                InstalledVersion = installed,
                NeedsUpdate = false,
                ServerHealthy = await healthTask,
                ClientUnavailable = IsClientUnavailableError(ex),
                ErrorMessage = ex.Message,
            };
        }
    }

    /// <summary>
    /// Result of GetManifestAsync: either a parsed manifest, which is null when the body is the
    /// JSON literal null, or Unavailable with a message. Other failures are thrown, not stored.
    /// </summary>
    private sealed class ManifestFetchResult
    {
        public Manifest? Manifest { get; init; }
        public bool Unavailable { get; init; }
        public string? ErrorMessage { get; init; }
    }

    /// <summary>
    /// Matches status codes 403, 404 and 410 first, then searches the message text. The text search
    /// also catches the messages this class builds itself for builds that are not published.
    /// </summary>
    private static bool IsClientUnavailableError(Exception ex)
    {
        if (ex is HttpRequestException { StatusCode: HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone })
            return true;
        var msg = ex.Message;
        return msg.Contains("404", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("Not Found", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("not yet published", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("not published", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("No build published", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("No game build published", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The cache sits inside the install folder, so it follows any change to the install directory
    /// setting.
    /// </summary>
    public string GetDownloadCacheDir(string installDir) => Path.Combine(installDir, CacheDirName);

    /// <summary>
    /// In-flight chunked download for this version, if partial bytes exist, checkpoint matches version+url,
    /// and SHA/size still compatible. We do not lie about percent — only report what is on disk.
    /// </summary>
    public IncompleteDownloadInfo? TryGetIncompleteDownload(string installDir, string version, PlatformEntry entry)
    {
        // Only reads. Unlike EnsureCheckpointMatchesOrPurge, it never deletes a cache that does
        // not match.
        var partialPath = Path.Combine(GetDownloadCacheDir(installDir), PartialFileName);
        var checkpointPath = Path.Combine(GetDownloadCacheDir(installDir), CheckpointFileName);
        if (!File.Exists(partialPath) || !File.Exists(checkpointPath))
            return null;

        var checkpoint = TryReadCheckpoint(checkpointPath);
        if (checkpoint is null)
            return null;

        // Version compares ignoring case, the URL compares exactly, and the hash is checked only
        // when the entry supplies one. A mismatch on any of these means the partial bytes belong
        // to another build.
        if (!string.Equals(checkpoint.Version, version, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(checkpoint.Url ?? string.Empty, entry.Url ?? string.Empty, StringComparison.Ordinal)
            || (!string.IsNullOrWhiteSpace(entry.Sha256)
                && !string.Equals(checkpoint.Sha256, entry.Sha256, StringComparison.OrdinalIgnoreCase)))
            return null;

        var fi = new FileInfo(partialPath);
        if (fi.Length <= 0)
            return null;

        // Uses the entry's size first. When the manifest gives no size, it uses the size the
        // checkpoint took from the server's Content-Length.
        var expected = entry.Size > 0 ? entry.Size : checkpoint.ExpectedSize;
        return new IncompleteDownloadInfo
        {
            Version = checkpoint.Version,
            BytesWritten = fi.Length,
            ExpectedSize = expected,
        };
    }

    /// <summary>Removes cache dir only (not the live game install).</summary>
    public void DeleteIncompleteDownload(string installDir)
    {
        // Tries a recursive delete first. If that raises IOException, such as for a locked file,
        // it deletes only the two known cache files and leaves the folder.
        var cacheDir = GetDownloadCacheDir(installDir);
        if (!Directory.Exists(cacheDir))
            return;

        try
        {
            Directory.Delete(cacheDir, recursive: true);
        }
        catch (IOException)
        {
            TryDelete(Path.Combine(cacheDir, PartialFileName));
            TryDelete(Path.Combine(cacheDir, CheckpointFileName));
        }
    }

    public async Task InstallAsync(
        string manifestUrl,
        PlatformEntry entry,
        string version,
        string installDir,
        Action<LauncherState, string> onPhase,
        Action<DownloadProgressInfo>? onProgress,
        DownloadPauseGate? pauseGate = null,
        double speedLimitMbPerSec = 0,
        CancellationToken ct = default,
        ClientFileManifest? fileManifest = null,
        bool forceRepair = false,
        Action<PatchProgressInfo>? onPatchProgress = null)
    {
        // The install folder must exist before the cache and staging folders are created inside
        // it.
        Directory.CreateDirectory(installDir);

        // A per-file manifest switches to incremental patching, and the archive entry is then
        // ignored.
        if (fileManifest is not null)
        {
            await InstallIncrementalAsync(
                manifestUrl, fileManifest, installDir, forceRepair,
                onPhase, onProgress, onPatchProgress,
                pauseGate, speedLimitMbPerSec, ct);
            return;
        }

        var uri = new Uri(new Uri(manifestUrl), entry.Url);
        var cacheDir = GetDownloadCacheDir(installDir);
        Directory.CreateDirectory(cacheDir);
        var partialPath = Path.Combine(cacheDir, PartialFileName);
        var checkpointPath = Path.Combine(cacheDir, CheckpointFileName);
        var staging = Path.Combine(installDir, ".update-staging");

        // Runs before the resume check, so partial bytes from another version, URL or hash are
        // deleted and the download starts from zero.
        EnsureCheckpointMatchesOrPurge(partialPath, checkpointPath, version, entry);

        try
        {
            // Used only to choose the phase message. The real resume offset comes from the partial
            // file's length inside DownloadResumableAsync.
            var incomplete = TryGetIncompleteDownload(installDir, version, entry);
            onPhase?.Invoke(LauncherState.Downloading,
                incomplete is not null
                    ? $"Resuming download v{version} ({incomplete.Percent}%)..."
                    : $"Downloading client v{version}...");

            // A single client whose 30-minute timeout has to cover the whole archive transfer.
            using var http = CreateHttp(TimeSpan.FromMinutes(30));
            await DownloadResumableAsync(http, uri, partialPath, checkpointPath, version, entry,
                onProgress, pauseGate, speedLimitMbPerSec, ct);

            // Hashes only when the entry carries a hash. On a mismatch the whole cache is cleared,
            // so a retry starts clean instead of resuming bad bytes.
            if (!string.IsNullOrWhiteSpace(entry.Sha256))
            {
                onPhase?.Invoke(LauncherState.Verifying, "Verifying SHA-256 integrity...");
                var actual = await Sha256Async(partialPath, ct);
                if (!string.Equals(actual, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    DeleteIncompleteDownload(installDir);
                    throw new InvalidOperationException(
                        "SHA-256 mismatch; download cache cleared. Click DOWNLOAD to retry.");
                }
            }

            // Checked once after verification. The token given to Task.Run below only stops a task
            // that has not started yet, so cancelling during extraction or copying does not
            // interrupt them.
            ct.ThrowIfCancellationRequested();

            // Removes staging left by an earlier failed run, so old files are not copied over the
            // install.
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
            Directory.CreateDirectory(staging);

            onPhase?.Invoke(LauncherState.Extracting, "Extracting game files...");
            // Extracts into staging first, so a corrupt archive fails before any installed file is
            // touched.
            await Task.Run(() => ZipFile.ExtractToDirectory(partialPath, staging, overwriteFiles: true), ct);

            onPhase?.Invoke(LauncherState.Installing, "Applying patch files...");
            // CopyOver writes file by file into the live install folder.
            await Task.Run(() => CopyOver(staging, installDir), ct);

            // version.txt is written only after the copy completes. If the copy is interrupted,
            // the old version stays recorded and the next check asks for the update again. The
            // cache is cleared only on this success path.
            File.WriteAllText(Path.Combine(installDir, VersionFile), version);
            DeleteIncompleteDownload(installDir);
        }
        finally
        {
            // Keep partial cache on failure/pause for Resume.
            if (Directory.Exists(staging))
            {
                try { Directory.Delete(staging, recursive: true); }
                catch (IOException) { /* ignore */ }
            }
        }
    }

    private async Task InstallIncrementalAsync(
        string versionJsonUrl,
        ClientFileManifest fileManifest,
        string installDir,
        bool forceRepair,
        Action<LauncherState, string> onPhase,
        Action<DownloadProgressInfo>? onProgress,
        Action<PatchProgressInfo>? onPatchProgress,
        DownloadPauseGate? pauseGate,
        double speedLimitMbPerSec,
        CancellationToken ct)
    {
        // The diff is computed again at install time rather than reused from the check, and
        // forceRepair is passed through to it.
        var diff = await InstallDiff.ComputeAsync(installDir, fileManifest, forceRepair, ct);
        // The staging location comes from AtomicInstaller, so CommitAsync finds the blobs where
        // the downloader left them. Staging left by a previous run is removed first.
        var staging = _atomicInstaller.GetStagingDir(installDir);
        if (Directory.Exists(staging))
        {
            try { Directory.Delete(staging, recursive: true); }
            catch (IOException) { /* ignore */ }
        }

        Directory.CreateDirectory(staging);

        try
        {
            // When nothing needs downloading, only version.txt, the stored manifest copy in the
            // meta folder and orphan removal are done. No commit step runs.
            if (diff.ToFetch.Count == 0)
            {
                onPhase?.Invoke(LauncherState.Installing, "Files already match — finalizing...");
                File.WriteAllText(Path.Combine(installDir, VersionFile), fileManifest.ClientVersion);
                var metaDir = _atomicInstaller.GetMetaDir(installDir);
                Directory.CreateDirectory(metaDir);
                File.WriteAllText(Path.Combine(metaDir, "manifest.json"),
                    JsonSerializer.Serialize(fileManifest, JsonOptions));
                // Orphans are paths the diff reported for removal. Each deletion is only
                // attempted, and IO errors are ignored.
                foreach (var orphan in diff.Orphans)
                    TryDelete(InstallDiff.ToLocalPath(installDir, orphan));
                return;
            }

            onPhase?.Invoke(LauncherState.Downloading,
                $"Patching 0/{diff.ToFetch.Count} files · {FormatBytes(diff.BytesToFetch)}...");

            // One client with a 60-minute timeout serves all blob requests.
            using var http = CreateHttp(TimeSpan.FromMinutes(60));
            var baseUri = new Uri(versionJsonUrl);

            // Each progress update from the blob downloader goes to three places: the detailed
            // patch callback, the plain byte-progress callback also used by the archive path, and
            // a phase message showing file and byte counts.
            await _blobDownloader.DownloadBlobsAsync(
                http,
                baseUri,
                diff.ToFetch,
                installDir,
                staging,
                patch =>
                {
                    onPatchProgress?.Invoke(patch);
                    onProgress?.Invoke(new DownloadProgressInfo
                    {
                        BytesReceived = patch.BytesReceived,
                        TotalBytes = patch.TotalBytes,
                        SpeedMbPerSec = patch.SpeedMbPerSec,
                    });
                    onPhase?.Invoke(LauncherState.Downloading,
                        $"Patching {patch.FilesDone}/{patch.FilesTotal} files · {FormatBytes(patch.BytesReceived)} / {FormatBytes(patch.TotalBytes)}");
                },
                pauseGate,
                speedLimitMbPerSec,
                ct);

            // CommitAsync receives the staged files, the fetch list and the orphans. Its messages
            // are reported under the Installing phase.
            onPhase?.Invoke(LauncherState.Verifying, "Verifying staged SHA-256...");
            await _atomicInstaller.CommitAsync(
                installDir,
                staging,
                fileManifest,
                diff.ToFetch,
                diff.Orphans,
                msg => onPhase?.Invoke(LauncherState.Installing, msg),
                ct);
        }
        finally
        {
            // Staging is always removed, because the finally block runs on success, failure and
            // cancellation.
            if (Directory.Exists(staging))
            {
                try { Directory.Delete(staging, recursive: true); }
                catch (IOException) { /* ignore */ }
            }
        }
    }

    /// <summary>
    /// Uses 1024-based units, with one decimal below GB and two at GB. For example, 1536 gives "1.5
    /// KB"; 5,000,000 is 4882.8 KB and gives "4.8 MB"; 3,221,225,472 gives "3 GB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        var kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:0.#} KB";
        var mb = kb / 1024;
        if (mb < 1024) return $"{mb:0.#} MB";
        return $"{mb / 1024:0.##} GB";
    }

    public bool LaunchGame(string installDir, out string? error)
    {
        error = null;
        var exe = FindGameExecutable(installDir, Platform);
        if (exe is null)
        {
            error = "Game executable not found. Run Repair / Verify Files.";
            return false;
        }

        try
        {
            // On Linux and macOS the binary is set to rwxr-xr-x before starting, so it can be
            // executed whatever mode the install left it with.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                File.SetUnixFileMode(exe,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                    UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }

            ProcessStartInfo psi;
            // The executable sits at bundle.app/Contents/MacOS/binary. Taking the parent directory
            // three times reaches the .app folder, which open -a starts as an application.
            if (Platform == "osx")
            {
                // Open the .app bundle that contains the binary
                psi = new ProcessStartInfo(
                    "open",
                    $"-a \"{Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(exe)))}\"");
            }
            else
            {
                psi = new ProcessStartInfo(exe);
            }

            // Relative paths in the started process resolve from the install folder.
            psi.WorkingDirectory = installDir;
            psi.UseShellExecute = false;
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public void OpenInstallFolder(string installDir)
    {
        // Falls back to the launcher folder when the install folder does not exist yet.
        var path = Directory.Exists(installDir) ? installDir : LauncherDir;
        OpenTarget(path);
    }

    public void OpenUrl(string url)
    {
        // Blank URLs are ignored. Errors while opening are swallowed in OpenTarget.
        if (string.IsNullOrWhiteSpace(url))
            return;
        OpenTarget(url);
    }

    /// <summary>
    /// Command-line mode with no UI. Flags: --check only reports, --no-launch skips starting the
    /// game, and --force forces an install. Exit codes: 0 success, 1 check failed with no usable
    /// local install, 2 game failed to start, 10 update available under --check.
    /// </summary>
    public static async Task<int> RunHeadlessAsync(string[] args)
    {
        var checkOnly = args.Contains("--check");
        var noLaunch = args.Contains("--no-launch");
        var force = args.Contains("--force");

        var service = new UpdaterService();
        var cfg = service.LoadConfig();
        var manifestUrl = cfg.ManifestUrl ?? DefaultManifestUrl;
        var installDir = service.ResolveInstallDir(cfg);
        // Called without a cancellation token, so it runs to completion.
        var check = await service.CheckForUpdatesAsync(manifestUrl, installDir, force);

        // A failed check still launches an existing install, so play can continue offline. It
        // exits with 1 only when nothing usable is installed.
        if (check.ErrorMessage is not null)
        {
            await Console.Error.WriteLineAsync($"Update check failed: {check.ErrorMessage}");
            // Continue with local install if present
            if (check.InstalledVersion is null || !service.HasExecutable(installDir))
                return 1;
        }
        else if (checkOnly)
        {
            return check.NeedsUpdate ? 10 : 0;
        }
        else if (check.NeedsUpdate && check.Manifest is not null && check.PlatformEntry is not null)
        {
            // Exceptions from the install are not caught and escape to the caller. A per-file
            // manifest from the check, when present, selects incremental patching.
            await service.InstallAsync(
                manifestUrl,
                check.PlatformEntry,
                check.Manifest.Latest,
                installDir,
                (_, msg) => Console.WriteLine(msg),
                onProgress: null,
                speedLimitMbPerSec: cfg.DownloadSpeedLimitMb,
                fileManifest: check.FileManifest);
        }

        // --check reaches this point only after a failed check with a usable local install, and it
        // still returns 0.
        if (noLaunch || checkOnly)
            return 0;

        return service.LaunchGame(installDir, out _) ? 0 : 2;
    }

    // ── Self-update (launcher) ───────────────────────────────────────────

    public static string CurrentLauncherVersion
    {
        get
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var ver = asm.GetName().Version;
            return ver is null ? "0.0.0" : $"{ver.Major}.{ver.Minor}.{ver.Build}";
        }
    }

    public async Task<SelfUpdateCheck> CheckSelfUpdateAsync(string manifestUrl, CancellationToken ct = default)
    {
        var current = CurrentLauncherVersion;
        try
        {
            using var http = CreateHttp(TimeSpan.FromSeconds(20));
            var result = await GetManifestAsync(http, manifestUrl, ct);
            // A missing manifest or a missing launcher section is reported as ChannelMissing
            // rather than an error, so the caller can skip self-update without showing a failure.
            if (result.Unavailable || result.Manifest?.Launcher is null)
            {
                return new SelfUpdateCheck
                {
                    NeedsUpdate = false,
                    CurrentVersion = current,
                    ChannelMissing = true,
                };
            }

            var channel = result.Manifest.Launcher;
            // A channel with no version, or no downloadable entry for this platform, is also
            // ChannelMissing, but the remote version is kept for display.
            if (string.IsNullOrWhiteSpace(channel.Latest) ||
                !channel.Platforms.TryGetValue(Platform, out var entry) ||
                string.IsNullOrWhiteSpace(entry.Url))
            {
                return new SelfUpdateCheck
                {
                    NeedsUpdate = false,
                    CurrentVersion = current,
                    RemoteVersion = channel.Latest,
                    ChannelMissing = true,
                };
            }

            // IsNewer compares numerically when both strings parse as versions; otherwise any
            // difference counts as an update.
            var needs = IsNewer(channel.Latest, current);
            return new SelfUpdateCheck
            {
                NeedsUpdate = needs,
                CurrentVersion = current,
                RemoteVersion = channel.Latest,
                Entry = entry,
            };
        }
        catch (Exception ex)
        {
            return new SelfUpdateCheck
            {
                NeedsUpdate = false,
                CurrentVersion = current,
                ErrorMessage = ex.Message,
            };
        }
    }

    /// <summary>
    /// Downloads the new launcher build, verifies it, spawns a detached helper that
    /// swaps the binary after this process exits, then starts the fresh launcher.
    /// Caller should close the UI after this returns.
    /// </summary>
    public async Task ApplySelfUpdateAndRestartAsync(
        string manifestUrl,
        PlatformEntry entry,
        string remoteVersion,
        Action<LauncherState, string> onPhase,
        Action<DownloadProgressInfo>? onProgress,
        CancellationToken ct = default)
    {
        // The running executable's path is the file the helper script will overwrite.
        var selfPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(selfPath) || !File.Exists(selfPath))
            throw new InvalidOperationException("Cannot resolve the running launcher path for self-update.");

        var selfDir = Path.GetDirectoryName(selfPath);
        if (string.IsNullOrWhiteSpace(selfDir))
            throw new InvalidOperationException("Cannot resolve launcher directory for self-update.");

        // Probe writability *before* downloading. If this fails, user must
        // reinstall via Setup / .deb / .dmg — the launcher bundle is read-only here.
        var probe = Path.Combine(selfDir, $".calretia-write-probe-{Guid.NewGuid():N}");
        // Only access-denied and IO errors are turned into the messages below; other exceptions
        // propagate unchanged.
        try
        {
            await File.WriteAllTextAsync(probe, "ok", ct).ConfigureAwait(false);
            File.Delete(probe);
        }
        catch (UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                "Launcher folder is not writable. Reinstall with the latest Setup / .deb / .dmg to update.");
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException("Launcher folder is not writable: " + ex.Message);
        }

        var uri = new Uri(new Uri(manifestUrl), entry.Url);
        // The temp path ends up inside the swap script, so keep only safe characters.
        var safeVersion = new string((remoteVersion ?? string.Empty)
            .Where(c => char.IsLetterOrDigit(c) || c is '.' or '-').ToArray());
        // For example, "1.2.3 beta" filters to "1.2.3beta". The GUID suffix keeps each attempt's
        // temp file distinct.
        var tempNew = Path.Combine(
            Path.GetTempPath(),
            $"CALRETIALauncher-update-{safeVersion}-{Guid.NewGuid():N}");

        if (OperatingSystem.IsWindows())
            tempNew += ".exe";

        onPhase?.Invoke(LauncherState.Downloading, $"Updating CALRETIA Launcher to v{remoteVersion}...");
        using (var http = CreateHttp(TimeSpan.FromMinutes(30)))
        {
            // Uses the non-resumable downloader with no pause gate and no speed limit.
            await DownloadAsync(http, uri, tempNew, entry.Size, onProgress, pauseGate: null,
                speedLimitMbPerSec: 0, ct).ConfigureAwait(false);
        }

        onPhase?.Invoke(LauncherState.Verifying, "Verifying launcher SHA-256...");
        var actual = await Sha256Async(tempNew, ct).ConfigureAwait(false);
        // Compared against the entry's hash every time. On a mismatch the temp file is deleted and
        // no swap is scheduled, so the running launcher stays untouched.
        if (!string.Equals(actual, entry.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(tempNew);
            throw new InvalidOperationException("Launcher update failed SHA-256 verification.");
        }

        // Sets execute bits before the swap. Failures are ignored because the Unix script also
        // runs chmod after moving the file.
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                File.SetUnixFileMode(tempNew,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                    UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }
            catch { /* best-effort */ }
        }

        onPhase?.Invoke(LauncherState.Installing, "Restarting with the new launcher...");
        // The helper waits on this process id, and the swap happens only after this process exits,
        // so the caller has to shut down after this returns.
        var pid = Environment.ProcessId;
        ScheduleReplaceAndRelaunch(selfPath, tempNew, pid);
    }

    /// <summary>
    /// Writes a one-shot script into the temp folder and starts it without waiting. Both versions
    /// poll until the given process id is gone, move the new binary over the old path, start it,
    /// and then delete the script itself.
    /// </summary>
    private static void ScheduleReplaceAndRelaunch(string targetPath, string newPath, int pid)
    {
        var tmp = Path.GetTempPath();
        if (OperatingSystem.IsWindows())
        {
            var script = Path.Combine(tmp, $"calretia-launcher-swap-{Guid.NewGuid():N}.cmd");
            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine("setlocal");
            sb.AppendLine(":wait");
            // Checks once a second. find sets errorlevel 0 while tasklist still lists the PID,
            // which jumps back to the wait label.
            sb.AppendLine("timeout /t 1 /nobreak >nul");
            sb.AppendLine($"tasklist /FI \"PID eq {pid}\" 2>nul | find \"{pid}\" >nul");
            sb.AppendLine("if not errorlevel 1 goto wait");
            sb.AppendLine($"move /Y \"{newPath}\" \"{targetPath}\" >nul");
            sb.AppendLine($"start \"\" \"{targetPath}\"");
            // %~f0 expands to the script's own full path.
            sb.AppendLine("del \"%~f0\"");
            // ASCII encoding writes no byte-order mark, so cmd reads the first command without
            // extra bytes in front.
            File.WriteAllText(script, sb.ToString(), Encoding.ASCII);
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/C \"{script}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = tmp,
            });
            return;
        }

        var sh = Path.Combine(tmp, $"calretia-launcher-swap-{Guid.NewGuid():N}.sh");
        var body = new StringBuilder();
        body.AppendLine("#!/bin/sh");
        // kill -0 sends no signal; it only tests whether the process still exists. The loop polls
        // every 0.4 seconds.
        body.AppendLine($"while kill -0 {pid} 2>/dev/null; do sleep 0.4; done");
        body.AppendLine($"mv -f \"{newPath}\" \"{targetPath}\"");
        body.AppendLine($"chmod +x \"{targetPath}\" 2>/dev/null || true");
        // Started in the background with output discarded, so the script can finish and remove
        // itself.
        body.AppendLine($"\"{targetPath}\" >/dev/null 2>&1 &");
        body.AppendLine("rm -f \"$0\"");
        // UTF-8 without a byte-order mark, so the file's first bytes are the #! line.
        File.WriteAllText(sh, body.ToString(), new UTF8Encoding(false));
        try
        {
            // Only attempted. The script is passed to /bin/sh as an argument below, so it runs
            // even without the execute bit.
            File.SetUnixFileMode(sh,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }
        catch { /* best effort */ }

        // ArgumentList passes the script path as one argument, with no quoting needed.
        Process.Start(new ProcessStartInfo
        {
            FileName = "/bin/sh",
            ArgumentList = { sh },
            CreateNoWindow = true,
            UseShellExecute = false,
        });
    }

    // ── Helpers ──────────────────────────────────────────────────────────

    private static async Task<ManifestFetchResult> GetManifestAsync(HttpClient http, string url, CancellationToken ct)
    {
        // Appends the current Unix time in seconds as a t parameter, joined with '&' when the URL
        // already has a query. Each request therefore has a different URL, which keeps HTTP caches
        // from returning an older manifest.
        var separator = url.Contains('?') ? '&' : '?';
        using var response = await http.GetAsync($"{url}{separator}t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}", ct);
        // A missing or forbidden manifest means nothing is published yet, which is not treated as
        // an error.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Forbidden
            or HttpStatusCode.Gone)
            return new ManifestFetchResult
            {
                Unavailable = true,
                ErrorMessage = "Game client not published yet (version.json missing).",
            };

        // Other failures throw with the status code attached, so IsClientUnavailableError can
        // still classify them.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Response status code does not indicate success: {(int)response.StatusCode} ({response.StatusCode}).",
                null,
                response.StatusCode);
        }

        // After trimming leading whitespace, a body starting with '<' is markup rather than JSON
        // and is treated as not yet published.
        var raw = (await response.Content.ReadAsStringAsync(ct)).TrimStart();
        if (raw.StartsWith('<'))
        {
            return new ManifestFetchResult
            {
                Unavailable = true,
                ErrorMessage = "Manifest not yet published.",
            };
        }

        return new ManifestFetchResult
        {
            Manifest = JsonSerializer.Deserialize<Manifest>(raw, JsonOptions),
        };
    }

    /// <summary>
    /// Deletes both cache files unless the checkpoint parses, the partial file is non-empty, the
    /// version matches ignoring case, the URL matches exactly, and the hash matches when the entry
    /// has one. A checkpoint without its partial file, or a partial file without its checkpoint, is
    /// therefore also deleted.
    /// </summary>
    private static void EnsureCheckpointMatchesOrPurge(
        string partialPath,
        string checkpointPath,
        string version,
        PlatformEntry entry)
    {
        if (!File.Exists(partialPath) && !File.Exists(checkpointPath))
            return;

        var checkpoint = TryReadCheckpoint(checkpointPath);
        var compatible = checkpoint is not null
            && File.Exists(partialPath)
            && new FileInfo(partialPath).Length > 0
            && string.Equals(checkpoint.Version, version, StringComparison.OrdinalIgnoreCase)
            && string.Equals(checkpoint.Url ?? string.Empty, entry.Url ?? string.Empty, StringComparison.Ordinal)
            && (string.IsNullOrWhiteSpace(entry.Sha256)
                || string.Equals(checkpoint.Sha256, entry.Sha256, StringComparison.OrdinalIgnoreCase));

        if (!compatible)
        {
            TryDelete(partialPath);
            TryDelete(checkpointPath);
        }
    }

    /// <summary>
    /// A missing file, a read error and invalid JSON all give null, which callers treat as no
    /// usable checkpoint.
    /// </summary>
    private static DownloadCheckpoint? TryReadCheckpoint(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            return JsonSerializer.Deserialize<DownloadCheckpoint>(File.ReadAllText(path), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The JSON is written completely to a side file before it replaces the checkpoint by copy, so
    /// a failed write leaves the previous checkpoint readable.
    /// </summary>
    private static void WriteCheckpoint(string path, DownloadCheckpoint checkpoint)
    {
        var json = JsonSerializer.Serialize(checkpoint, JsonOptions);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, json);
        File.Copy(tmp, path, overwrite: true);
        TryDelete(tmp);
    }

    private static async Task DownloadResumableAsync(
        HttpClient http,
        Uri uri,
        string partialPath,
        string checkpointPath,
        string version,
        PlatformEntry entry,
        Action<DownloadProgressInfo>? onProgress,
        DownloadPauseGate? pauseGate,
        double speedLimitMbPerSec,
        CancellationToken ct)
    {
        // The resume offset is the current size of the partial file.
        var existing = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;
        // More bytes than the manifest size cannot belong to this build, so the cache is reset and
        // the download starts over.
        if (entry.Size > 0 && existing > entry.Size)
        {
            TryDelete(partialPath);
            TryDelete(checkpointPath);
            existing = 0;
        }

        // Already complete on disk (verify path will hash it).
        if (entry.Size > 0 && existing >= entry.Size)
        {
            // After the reset above, this matches only when existing equals entry.Size. No request
            // is made, and the caller's hash check decides whether the bytes are good.
            onProgress?.Invoke(new DownloadProgressInfo
            {
                BytesReceived = existing,
                TotalBytes = entry.Size,
                SpeedMbPerSec = 0,
            });
            return;
        }

        // For example, 10 MiB already on disk sends "Range: bytes=10485760-", asking only for the
        // rest.
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (existing > 0)
            request.Headers.Range = new RangeHeaderValue(existing, null);

        using var response = await http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, ct);

        // Resumes only when the server answered 206 Partial Content to a ranged request.
        var resume = existing > 0
            && response.StatusCode == HttpStatusCode.PartialContent;
        if (existing > 0 && response.StatusCode == HttpStatusCode.OK)
        {
            // Server ignored Range — full body; restart the partial file.
            existing = 0;
            TryDelete(partialPath);
        }
        else if (!response.IsSuccessStatusCode)
        {
            // Any other failure status throws here and leaves the partial file and checkpoint for
            // a later retry.
            response.EnsureSuccessStatusCode();
        }

        // -1 stands for a missing Content-Length.
        var headerLen = response.Content.Headers.ContentLength ?? -1L;
        // The total used for progress is the manifest size when it is known. Otherwise a resumed
        // request uses the bytes on disk plus the remaining length (10 MiB + 40 MiB = 50 MiB), and
        // a fresh one uses the header length, or the bytes on disk when the server sends no
        // length.
        var total = entry.Size > 0
            ? entry.Size
            : resume && headerLen >= 0
                ? existing + headerLen
                : headerLen >= 0 ? headerLen : Math.Max(existing, 0);

        await using var src = await response.Content.ReadAsStreamAsync(ct);
        // OpenOrCreate keeps existing bytes so new data can be appended; Create truncates for a
        // fresh start. FileShare.Read lets other readers open the file during the download.
        await using var dst = new FileStream(
            partialPath,
            existing > 0 ? FileMode.OpenOrCreate : FileMode.Create,
            FileAccess.Write,
            FileShare.Read);

        // Seeking to the old length appends after the resumed bytes. SetLength(0) also clears any
        // leftover bytes when restarting after a 200 response.
        if (existing > 0)
            dst.Seek(existing, SeekOrigin.Begin);
        else
            dst.SetLength(0);

        // Written before the first byte arrives, so a download interrupted early still leaves a
        // checkpoint naming its version, URL and hash.
        var checkpoint = new DownloadCheckpoint
        {
            Version = version,
            Sha256 = entry.Sha256 ?? string.Empty,
            Url = entry.Url ?? string.Empty,
            ExpectedSize = total > 0 ? total : entry.Size,
            BytesWritten = existing,
        };
        WriteCheckpoint(checkpointPath, checkpoint);

        var buffer = new byte[128 * 1024];
        long read = existing;
        long sinceFlush = 0;
        long bytesThisWindow = 0;
        var sw = Stopwatch.StartNew();
        // Starting at -100 makes the first chunk report at once, since 0 - (-100) meets the 100 ms
        // threshold.
        long lastUiReportMs = -100;
        // Speed is measured over a window that restarts at the first report after 1000 ms have
        // passed.
        long windowStartMs = 0;

        // The first report shows the resumed bytes before any new data arrives.
        onProgress?.Invoke(new DownloadProgressInfo
        {
            BytesReceived = read,
            TotalBytes = total,
            SpeedMbPerSec = 0,
        });

        while (true)
        {
            // A pause blocks between chunks while the response stream stays open.
            if (pauseGate is not null)
                await pauseGate.WaitIfPausedAsync(ct);

            var n = await src.ReadAsync(buffer, ct);
            if (n <= 0)
                break;

            await dst.WriteAsync(buffer.AsMemory(0, n), ct);
            read += n;
            sinceFlush += n;
            bytesThisWindow += n;

            // The file is flushed before the checkpoint is updated, so BytesWritten never counts
            // bytes that are still sitting in the stream's buffer.
            if (sinceFlush >= CheckpointFlushBytes)
            {
                await dst.FlushAsync(ct);
                checkpoint.BytesWritten = read;
                checkpoint.ExpectedSize = total > 0 ? total : checkpoint.ExpectedSize;
                WriteCheckpoint(checkpointPath, checkpoint);
                sinceFlush = 0;
            }

            // A limit of 0.05 MB/s or less counts as no limit. Example: a 2 MB/s limit targets
            // 2,097,152 bytes/s. After 1 MiB in the window the expected time is 0.5 s, so if 0.2 s
            // have passed it sleeps 300 ms. A sleep is capped at 1000 ms and skipped when it would
            // be 4 ms or less.
            if (speedLimitMbPerSec > 0.05)
            {
                var targetBps = speedLimitMbPerSec * 1024.0 * 1024.0;
                var expectedSec = bytesThisWindow / targetBps;
                var actualSec = (sw.ElapsedMilliseconds - windowStartMs) / 1000.0;
                if (expectedSec > actualSec)
                {
                    var sleepMs = (int)Math.Min(1000, (expectedSec - actualSec) * 1000);
                    if (sleepMs > 4)
                        await Task.Delay(sleepMs, ct);
                }
            }

            var now = sw.ElapsedMilliseconds;
            // Reports at most every 100 ms, except that the chunk reaching a known total always
            // reports, so the final count is shown.
            var shouldReport = now - lastUiReportMs >= 100 || (total > 0 && read >= total);
            if (!shouldReport)
                continue;

            // The window is treated as at least 0.05 s, so a fast first chunk does not divide by
            // nearly zero.
            var windowSec = Math.Max(0.05, (now - windowStartMs) / 1000.0);
            var speed = (bytesThisWindow / (1024.0 * 1024.0)) / windowSec;
            lastUiReportMs = now;
            // Restarting the window after more than a second keeps the speed tied to recent
            // throughput.
            if (now - windowStartMs >= 1000)
            {
                windowStartMs = now;
                bytesThisWindow = 0;
            }

            onProgress?.Invoke(new DownloadProgressInfo
            {
                BytesReceived = read,
                TotalBytes = total,
                SpeedMbPerSec = speed,
            });
        }

        // The final checkpoint records the full length. When no size was ever known, the bytes
        // read become the expected size.
        await dst.FlushAsync(ct);
        checkpoint.BytesWritten = read;
        checkpoint.ExpectedSize = total > 0 ? total : read;
        WriteCheckpoint(checkpointPath, checkpoint);
    }

    /// <summary>
    /// A single-request download used for launcher self-update: no Range header, no checkpoint, and
    /// File.Create truncates any existing destination. Throttling and progress reporting follow the
    /// same rules as DownloadResumableAsync, but the total prefers Content-Length over the expected
    /// size.
    /// </summary>
    internal static async Task DownloadAsync(
        HttpClient http,
        Uri uri,
        string destination,
        long expectedSize,
        Action<DownloadProgressInfo>? onProgress,
        DownloadPauseGate? pauseGate,
        double speedLimitMbPerSec,
        CancellationToken ct)
    {
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength ?? expectedSize;
        await using var src = await response.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(destination);

        var buffer = new byte[128 * 1024];
        long read = 0;
        long bytesThisWindow = 0;
        var sw = Stopwatch.StartNew();
        long lastUiReportMs = -100;
        long windowStartMs = 0;

        while (true)
        {
            if (pauseGate is not null)
                await pauseGate.WaitIfPausedAsync(ct);

            var n = await src.ReadAsync(buffer, ct);
            if (n <= 0) break;
            await dst.WriteAsync(buffer.AsMemory(0, n), ct);
            read += n;
            bytesThisWindow += n;

            if (speedLimitMbPerSec > 0.05)
            {
                var targetBps = speedLimitMbPerSec * 1024.0 * 1024.0;
                var expectedSec = bytesThisWindow / targetBps;
                var actualSec = (sw.ElapsedMilliseconds - windowStartMs) / 1000.0;
                if (expectedSec > actualSec)
                {
                    var sleepMs = (int)Math.Min(1000, (expectedSec - actualSec) * 1000);
                    if (sleepMs > 4)
                        await Task.Delay(sleepMs, ct);
                }
            }

            var now = sw.ElapsedMilliseconds;
            var shouldReport = now - lastUiReportMs >= 100 || (total > 0 && read >= total);
            if (!shouldReport)
                continue;

            var windowSec = Math.Max(0.05, (now - windowStartMs) / 1000.0);
            var speed = (bytesThisWindow / (1024.0 * 1024.0)) / windowSec;
            lastUiReportMs = now;
            if (now - windowStartMs >= 1000)
            {
                windowStartMs = now;
                bytesThisWindow = 0;
            }

            onProgress?.Invoke(new DownloadProgressInfo
            {
                BytesReceived = read,
                TotalBytes = total,
                SpeedMbPerSec = speed,
            });
        }
    }

    /// <summary>
    /// Hashes the whole file as a stream and returns 64 lowercase hex characters. Callers compare
    /// the result ignoring case.
    /// </summary>
    internal static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Copies every file from staging into the install folder, keeping relative paths and
    /// overwriting existing files. Files not present in the archive are left in place.
    /// </summary>
    private static void CopyOver(string source, string destination)
    {
        // Name of the running executable. An archive file with that name is skipped at any depth,
        // while the config file is skipped only at the archive root.
        var launcherName = Path.GetFileName(Environment.ProcessPath ?? string.Empty);
        foreach (var srcFile in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, srcFile);
            // Never overwrite the running launcher binary or its config.
            if (string.Equals(Path.GetFileName(rel), launcherName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rel, ConfigFile, StringComparison.OrdinalIgnoreCase))
                continue;

            var dest = Path.Combine(destination, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(srcFile, dest, overwrite: true);
        }
    }

    /// <summary>
    /// The keys match the manifest's platform maps: "win-x64", "osx", or "linux-" followed by arm64
    /// or x64. Only the Linux key depends on the processor architecture.
    /// </summary>
    private static string DetectPlatform()
    {
        var isArm = RuntimeInformation.OSArchitecture == Architecture.Arm64;
        var arch = isArm ? "arm64" : "x64";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return "win-x64";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return "osx";
        return "linux-" + arch;
    }

    /// <summary>
    /// For example, "1.2.10" against "1.2.9" compares as versions and is newer. If either side does
    /// not parse, such as "v1.2", any textual difference counts as newer, so moving to a lower but
    /// different string also gives true.
    /// </summary>
    private static bool IsNewer(string remote, string local)
    {
        if (Version.TryParse(remote, out var r) && Version.TryParse(local, out var l))
            return r > l;
        return !string.Equals(remote, local, StringComparison.Ordinal);
    }

    /// <summary>
    /// Windows and Linux look for one fixed file name in the install root. macOS takes the first
    /// file enumerated in the bundle's Contents/MacOS folder. Returns null when nothing is found.
    /// </summary>
    private static string? FindGameExecutable(string installDir, string platform)
    {
        if (platform == "win-x64")
        {
            var exe = Path.Combine(installDir, "CALRETIA.exe");
            return File.Exists(exe) ? exe : null;
        }

        if (platform == "osx")
        {
            // CALRETIA.app/Contents/MacOS/CALRETIA
            var macDir = Path.Combine(installDir, "CALRETIA.app", "Contents", "MacOS");
            if (!Directory.Exists(macDir)) return null;
            return Directory.EnumerateFiles(macDir).FirstOrDefault();
        }

        // linux-x64 / linux-arm64
        var linuxExe = Path.Combine(installDir, "CALRETIA.x86_64");
        return File.Exists(linuxExe) ? linuxExe : null;
    }

    /// <summary>
    /// Only IOException is swallowed. File.Delete does nothing for a file that does not exist.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { /* ignore */ }
    }

    /// <summary>
    /// Hands a folder or URL to the OS default handler: shell execute on Windows, open on macOS,
    /// xdg-open elsewhere. Failures are ignored.
    /// </summary>
    private static void OpenTarget(string target)
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                Process.Start("open", new[] { target });
            else
                Process.Start("xdg-open", new[] { target });
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Each operation creates and disposes its own client with its own timeout. The User-Agent
    /// carries the launcher version.
    /// </summary>
    private static HttpClient CreateHttp(TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"CALRETIALauncher/{CurrentLauncherVersion}");
        return http;
    }
}
