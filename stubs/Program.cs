/*
 * STAND-IN, not the real servers. One small program that plays both servers the launcher talks to,
 * on 127.0.0.1 only:
 *   - the sign-in server (a Nakama server): only the REST calls NakamaAuthService makes — email
 *     authenticate (create or not, with a username), session refresh and account — with accounts
 *     in memory and tokens it issues and checks itself;
 *   - the game update server: GET /health, and every other path served from a release folder,
 *     with HTTP Range for resumed downloads.
 * Options: --port N (7350), --release DIR (the sample release beside this file),
 * --server-key KEY (the launcher's default key), --token-lifetime SECONDS (3600).
 */
using Calretia.Stubs;

var app = StubServer.Build(args);
app.Run();
