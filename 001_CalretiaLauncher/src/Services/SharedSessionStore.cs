/*
 * Keeps one session record as indented JSON in a CALRETIA folder under the user's application-data
 * directory. Save overwrites the record and TryLoad reads it back. TryLoad treats a missing file,
 * unreadable JSON or a blank auth token as no session. Clear deletes the file. The path is
 * recomputed on every access rather than cached.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calretia.Launcher.Services;

/// <summary>
/// Persists the Nakama session to disk so sign-in survives app restarts.
/// </summary>
public static class SharedSessionStore
{
    public const string FileName = "session.json";

    public static string DirectoryPath
    {
        get
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // When no application-data folder is reported, the path falls back to a .config folder
            // under the user profile.
            if (string.IsNullOrWhiteSpace(appData))
            {
                appData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".config");
            }

            return Path.Combine(appData, "CALRETIA");
        }
    }

    public static string FilePath => Path.Combine(DirectoryPath, FileName);

    public static bool TryLoad(out SessionFile session)
    {
        // session is never null on return; a failed load hands back an empty record.
        session = new SessionFile();
        try
        {
            if (!File.Exists(FilePath))
                return false;

            var json = File.ReadAllText(FilePath);
            var loaded = JsonSerializer.Deserialize<SessionFile>(json, JsonOptions);
            // A record with a blank auth token counts as absent, although the file stays on disk.
            if (loaded == null || string.IsNullOrWhiteSpace(loaded.AuthToken))
                return false;

            session = loaded;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// authToken is trimmed without a null check, so it must not be null; null refresh token or
    /// username become empty. IO errors propagate to the caller.
    /// </summary>
    public static void Save(string authToken, string refreshToken, string username)
    {
        Directory.CreateDirectory(DirectoryPath);
        // SavedAt is a round-trip ("o") UTC timestamp; TryLoad does not read it back for any
        // check.
        var session = new SessionFile
        {
            AuthToken = authToken.Trim(),
            RefreshToken = refreshToken?.Trim() ?? string.Empty,
            Username = username?.Trim() ?? string.Empty,
            SavedAt = DateTime.UtcNow.ToString("o"),
        };
        File.WriteAllText(FilePath, JsonSerializer.Serialize(session, JsonOptions));
    }

    /// <summary>
    /// Delete failures are swallowed, so Logout cannot throw from here, but the file may remain.
    /// </summary>
    public static void Clear()
    {
        try
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Case-insensitive matching lets TryLoad accept files whose keys differ in case from the
    /// JsonPropertyName values.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public sealed class SessionFile
    {
        [JsonPropertyName("authToken")] public string AuthToken { get; set; } = string.Empty;
        [JsonPropertyName("refreshToken")] public string RefreshToken { get; set; } = string.Empty;
        [JsonPropertyName("username")] public string Username { get; set; } = string.Empty;
        [JsonPropertyName("savedAt")] public string SavedAt { get; set; } = string.Empty;
    }
}
