/*
 * Signs players in to a Nakama server over its REST API and keeps the resulting session on disk
 * through SharedSessionStore. The constructor fixes a base URL and a Basic header built from the
 * server key. Login and registration both funnel into AuthenticateEmailAsync, which validates
 * input locally, posts the credentials and saves the returned tokens. TryRestoreAsync reuses a
 * saved session by probing /v2/account with its bearer token, falls back to RefreshAsync, and
 * deletes the file when both fail. Login, registration and restore report outcomes as AuthResult
 * values instead of throwing.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Calretia.Launcher.Services;

/// <summary>
/// Native email/password + session refresh against Nakama's REST API
/// (<c>/v2/account/authenticate/email</c> and <c>/v2/account/session/refresh</c>).
/// </summary>
public sealed class NakamaAuthService : IDisposable
{
    public const string DefaultScheme = "https";
    public const string DefaultHost = "nakama.game-backend.example";
    public const int DefaultPort = 443;
    public const string DefaultServerKey = "YOUR_NAKAMA_SERVER_KEY";

    private readonly HttpClient _http;
    /// <summary>
    /// Holds the scheme and host, plus :port unless the port is 80 or 443; request paths are
    /// appended directly to it.
    /// </summary>
    private readonly string _baseUrl;
    private readonly string _basicAuth;

    public sealed class AuthResult
    {
        public bool Ok { get; init; }
        public string Error { get; init; }
        public string AuthToken { get; init; } = string.Empty;
        public string RefreshToken { get; init; } = string.Empty;
        public string Username { get; init; } = string.Empty;
        public string UserId { get; init; } = string.Empty;
    }

    public NakamaAuthService(
        string scheme = null,
        string host = null,
        int? port = null,
        string serverKey = null)
    {
        // CALRETIA_NAKAMA_URL (e.g. http://127.0.0.1:7350) stands in for a host the caller leaves unset.
        var env = Environment.GetEnvironmentVariable("CALRETIA_NAKAMA_URL");
        // The variable is read only when host is blank and must parse as an absolute URI. It then
        // also replaces scheme and port, even if the caller passed them.
        if (string.IsNullOrWhiteSpace(host) && Uri.TryCreate(env?.Trim(), UriKind.Absolute, out var envUri))
            (scheme, host, port) = (envUri.Scheme, envUri.Host, envUri.Port);

        var cleanScheme = string.IsNullOrWhiteSpace(scheme) ? DefaultScheme : scheme.Trim();
        var cleanHost = string.IsNullOrWhiteSpace(host) ? DefaultHost : host.Trim();
        // Null, zero or negative ports fall back to 443.
        var cleanPort = port.HasValue && port.Value > 0 ? port.Value : DefaultPort;
        var cleanKey = string.IsNullOrWhiteSpace(serverKey) ? DefaultServerKey : serverKey.Trim();

        _baseUrl = cleanPort == 80 || cleanPort == DefaultPort
            ? $"{cleanScheme}://{cleanHost}"
            : $"{cleanScheme}://{cleanHost}:{cleanPort}";

        // Nakama takes the server key as the Basic user name with an empty password, hence the
        // trailing colon before Base64 encoding.
        _basicAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes(cleanKey + ":"));
        // These default headers go on every request; TryRestoreAsync overrides Authorization per
        // request with the session's bearer token.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Basic", _basicAuth);
        _http.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
    }

    public async Task<AuthResult> LoginAsync(
        string email,
        string password,
        CancellationToken ct = default)
    {
        return await AuthenticateEmailAsync(email, password, username: null, create: false, ct);
    }

    public async Task<AuthResult> RegisterAsync(
        string email,
        string password,
        string username,
        CancellationToken ct = default)
    {
        // Passing create=true makes the server create the account, and it also turns on the
        // username length check.
        return await AuthenticateEmailAsync(email, password, username, create: true, ct);
    }

    /// <summary>
    /// Returns the saved session when the server accepts its token. Otherwise it tries one refresh
    /// and saves and returns the new tokens. If that also fails, the session file is deleted.
    /// </summary>
    public async Task<AuthResult> TryRestoreAsync(CancellationToken ct = default)
    {
        if (!SharedSessionStore.TryLoad(out var session))
            return new AuthResult { Ok = false, Error = "No saved session." };

        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Get,
                _baseUrl + "/v2/account");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AuthToken);
            using var res = await _http.SendAsync(req, ct);

            // Any non-success status, not only 401, leads to the refresh path.
            if (res.IsSuccessStatusCode)
            {
                // UserId stays empty here because the session file does not store it.
                return new AuthResult
                {
                    Ok = true,
                    AuthToken = session.AuthToken,
                    RefreshToken = session.RefreshToken,
                    Username = session.Username,
                };
            }

            if (!string.IsNullOrWhiteSpace(session.RefreshToken))
            {
                var refreshed = await RefreshAsync(session.RefreshToken, ct);
                if (refreshed.Ok)
                {
                    SharedSessionStore.Save(refreshed.AuthToken, refreshed.RefreshToken, refreshed.Username);
                    return refreshed;
                }
            }

            // This is reached when the refresh fails or no refresh token is stored; deleting the
            // file makes the next TryLoad return false.
            SharedSessionStore.Clear();
            return new AuthResult { Ok = false, Error = "Session expired. Please sign in again." };
        }
        catch (Exception ex)
        {
            // Any exception, including a network failure, cancellation or one thrown by
            // RefreshAsync, returns the saved session as Ok with the exception message in Error.
            // The file is neither refreshed nor cleared.
            return new AuthResult
            {
                Ok = true,
                AuthToken = session.AuthToken,
                RefreshToken = session.RefreshToken,
                Username = session.Username,
                Error = ex.Message,
            };
        }
    }

    public void Logout() => SharedSessionStore.Clear();

    /// <summary>
    /// Has no try of its own, so its exceptions surface in TryRestoreAsync's catch.
    /// </summary>
    private async Task<AuthResult> RefreshAsync(string refreshToken, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new { token = refreshToken });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var res = await _http.PostAsync(_baseUrl + "/v2/account/session/refresh", content, ct);
        var payload = await res.Content.ReadAsStringAsync(ct);

        if (!res.IsSuccessStatusCode)
            return new AuthResult { Ok = false, Error = ParseError(payload, res.StatusCode) };

        var session = JsonSerializer.Deserialize<SessionDto>(payload);
        if (session == null || string.IsNullOrWhiteSpace(session.Token))
            return new AuthResult { Ok = false, Error = "Invalid refresh response." };

        // When the response omits refresh_token, the token that was just used is kept.
        return new AuthResult
        {
            Ok = true,
            AuthToken = session.Token,
            RefreshToken = session.RefreshToken ?? refreshToken,
            Username = session.Username ?? string.Empty,
            UserId = session.UserId ?? string.Empty,
        };
    }

    /// <summary>
    /// Validates input before any network call, so rejected input never reaches the server. A
    /// success overwrites the saved session file.
    /// </summary>
    private async Task<AuthResult> AuthenticateEmailAsync(
        string email,
        string password,
        string username,
        bool create,
        CancellationToken ct)
    {
        var cleanEmail = (email ?? string.Empty).Trim();
        var cleanUser = (username ?? string.Empty).Trim();

        // The only requirement is a non-empty trimmed string containing '@'; for example, " a@b "
        // passes as "a@b".
        if (string.IsNullOrEmpty(cleanEmail) || !cleanEmail.Contains('@', StringComparison.Ordinal))
            return new AuthResult { Ok = false, Error = "Please enter a valid email address." };

        // Length is counted on the password exactly as given, without trimming.
        if (string.IsNullOrEmpty(password) || password.Length < 8)
            return new AuthResult { Ok = false, Error = "Password must be at least 8 characters." };

        // Username length is checked only on registration; login ignores it.
        if (create && cleanUser.Length < 3)
            return new AuthResult { Ok = false, Error = "Username must be at least 3 characters." };

        // The username travels escaped in the query string; for example, "Ann Lee" becomes
        // Ann%20Lee.
        var path = create
            ? $"/v2/account/authenticate/email?create=true&username={Uri.EscapeDataString(cleanUser)}"
            : "/v2/account/authenticate/email?create=false";

        var body = JsonSerializer.Serialize(new { email = cleanEmail, password });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");

        try
        {
            using var res = await _http.PostAsync(_baseUrl + path, content, ct);
            var payload = await res.Content.ReadAsStringAsync(ct);

            if (!res.IsSuccessStatusCode)
                return new AuthResult { Ok = false, Error = ParseError(payload, res.StatusCode) };

            var session = JsonSerializer.Deserialize<SessionDto>(payload);
            if (session == null || string.IsNullOrWhiteSpace(session.Token))
                return new AuthResult { Ok = false, Error = "Authentication succeeded but no token returned." };

            // Prefers the server's username. On login cleanUser is empty, so a missing server name
            // yields an empty display name.
            var displayName = !string.IsNullOrWhiteSpace(session.Username)
                ? session.Username
                : cleanUser;

            // Saving happens before returning so a later TryRestoreAsync can reuse the session. An
            // exception from saving is caught below like a network error.
            SharedSessionStore.Save(session.Token, session.RefreshToken ?? string.Empty, displayName);

            return new AuthResult
            {
                Ok = true,
                AuthToken = session.Token,
                RefreshToken = session.RefreshToken ?? string.Empty,
                Username = displayName,
                UserId = session.UserId ?? string.Empty,
            };
        }
        catch (Exception ex)
        {
            return new AuthResult { Ok = false, Error = "SERVER UNREACHABLE // " + ex.Message };
        }
    }

    /// <summary>
    /// Uses the server's JSON "message" string when present. Otherwise, or when the body is not
    /// JSON, it maps the status code: 401 gives the invalid-credentials text and 500 gives "Auth
    /// failed (500).".
    /// </summary>
    private static string ParseError(string payload, System.Net.HttpStatusCode code)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            if (root.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
                return msg.GetString() ?? code.ToString();
        }
        catch
        {
            // ignore parse errors
        }

        return code switch
        {
            System.Net.HttpStatusCode.Unauthorized => "Invalid email or password.",
            System.Net.HttpStatusCode.Conflict => "Account already exists. Try signing in.",
            _ => $"Auth failed ({(int)code}).",
        };
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Maps Nakama's snake_case session fields. Absent fields deserialize as null, which callers
    /// replace with empty strings or the prior refresh token.
    /// </summary>
    private sealed class SessionDto
    {
        [JsonPropertyName("token")] public string Token { get; set; }
        [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; }
        [JsonPropertyName("username")] public string Username { get; set; }
        [JsonPropertyName("user_id")] public string UserId { get; set; }
    }
}
