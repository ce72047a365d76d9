/*
 * STAND-IN for the sign-in server and the game update server (see Program.cs). Accounts, sessions
 * and refresh tokens live in memory for the life of the process.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.StaticFiles;

namespace Calretia.Stubs;

public static class StubServer
{
    private sealed record Account(string Id, string Email, string Username, byte[] Salt, byte[] Hash);
    private sealed record Session(Account Account, DateTimeOffset Expires);
    public sealed record EmailBody(string? Email, string? Password);
    public sealed record RefreshBody(string? Token);

    public static WebApplication Build(string[] args)
    {
        string Option(string name, string fallback)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }

        var port = int.Parse(Option("--port", "7350"));
        var release = Path.GetFullPath(Option("--release", Path.Combine(AppContext.BaseDirectory, "release")));
        var serverKey = Option("--server-key", "YOUR_NAKAMA_SERVER_KEY");
        var lifetime = TimeSpan.FromSeconds(double.Parse(Option("--token-lifetime", "3600"), System.Globalization.CultureInfo.InvariantCulture));

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();

        var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        var sessions = new ConcurrentDictionary<string, Session>();
        var refreshTokens = new ConcurrentDictionary<string, Account>();
        var gate = new object();

        IResult Error(int status, string message) => Results.Json(new { error = message, message }, statusCode: status);

        bool ServerKeyOk(HttpContext ctx)
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            return header.StartsWith("Basic ", StringComparison.Ordinal)
                && Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])) == serverKey + ":";
        }

        IResult Issue(Account account)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            sessions[token] = new Session(account, DateTimeOffset.UtcNow + lifetime);
            refreshTokens[refresh] = account;
            return Results.Json(new { token, refresh_token = refresh, username = account.Username, user_id = account.Id });
        }

        byte[] HashOf(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

        app.MapPost("/v2/account/authenticate/email", (HttpContext ctx, EmailBody body, bool? create, string? username) =>
        {
            if (!ServerKeyOk(ctx))
                return Error(401, "Server key invalid");
            if (string.IsNullOrWhiteSpace(body.Email) || !body.Email.Contains('@') || (body.Password ?? "").Length < 8)
                return Error(400, "Invalid email address or password, must be at least 8 characters.");

            lock (gate)
            {
                if (accounts.TryGetValue(body.Email.Trim(), out var existing))
                {
                    return CryptographicOperations.FixedTimeEquals(HashOf(body.Password!, existing.Salt), existing.Hash)
                        ? Issue(existing)
                        : Error(401, "Invalid credentials.");
                }

                if (create != true)
                    return Error(404, "User account not found.");
                var name = username?.Trim() ?? "";
                if (name.Length < 3)
                    return Error(400, "Username is required when creating an account.");
                if (accounts.Values.Any(a => string.Equals(a.Username, name, StringComparison.OrdinalIgnoreCase)))
                    return Error(409, "Username is already in use.");

                var salt = RandomNumberGenerator.GetBytes(16);
                var account = new Account(Guid.NewGuid().ToString(), body.Email.Trim(), name, salt, HashOf(body.Password!, salt));
                accounts[account.Email] = account;
                return Issue(account);
            }
        });

        app.MapPost("/v2/account/session/refresh", (HttpContext ctx, RefreshBody body) =>
        {
            if (!ServerKeyOk(ctx))
                return Error(401, "Server key invalid");
            return body.Token is not null && refreshTokens.TryRemove(body.Token, out var account)
                ? Issue(account)
                : Error(401, "Refresh token invalid or expired.");
        });

        app.MapGet("/v2/account", (HttpContext ctx) =>
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal)
                || !sessions.TryGetValue(header[7..], out var session)
                || session.Expires <= DateTimeOffset.UtcNow)
                return Error(401, "Auth token invalid");
            return Results.Json(new { user = new { id = session.Account.Id, username = session.Account.Username }, email = session.Account.Email });
        });

        app.MapGet("/health", () => Results.Text("ok"));

        var types = new FileExtensionContentTypeProvider();
        app.MapGet("/{**path}", (string? path) =>
        {
            var full = Path.GetFullPath(Path.Combine(release, path ?? ""));
            if (!full.StartsWith(release + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
                return Results.NotFound();
            if (!types.TryGetContentType(full, out var type))
                type = "application/octet-stream";
            return Results.File(full, type, enableRangeProcessing: true);
        });

        return app;
    }
}
