using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BluOSWindowsTools.Services.Secrets;
using BluOSWindowsTools.Services.Spotify;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BluOSWindowsTools.Tests;

/// <summary>
/// The Spotify accounts service, the Spotify Web API and the update server, as far as the program
/// calls them, answering by host name over HTTPS on 127.0.0.1:443. test.sh points those names at
/// this machine inside the test namespace only, and hands over the certificate and its key in
/// TEST_SERVER_CERT and TEST_SERVER_KEY.
/// </summary>
internal sealed class TestWebServer : IAsyncDisposable
{
    /// <summary>
    /// The tests that start this server, or need it gone, run one after another.
    /// </summary>
    public const string Collection = "Local web server";

    /// <summary>
    /// The code that the browser stand-in (browser/xdg-open) brings back after sign-in.
    /// </summary>
    public const string BrowserCode = "code-from-the-browser";

    public const string RedirectUri = "http://127.0.0.1:5000/callback";
    public const string TrackId = "track-1";

    private readonly WebApplication _app;
    private readonly object _gate = new();
    private readonly HashSet<string> _accessTokens = [];
    private readonly HashSet<string> _refreshTokens = [];
    private int _issued;

    private TestWebServer()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 443, listen =>
            listen.UseHttps(X509Certificate2.CreateFromPemFile(
                Environment.GetEnvironmentVariable("TEST_SERVER_CERT")!,
                Environment.GetEnvironmentVariable("TEST_SERVER_KEY")))));
        _app = builder.Build();

        _app.MapPost("/api/token", Token).RequireHost("accounts.spotify.com");
        _app.MapGet("/v1/me", (HttpRequest request) =>
            Signed(request, () => Results.Json(new { id = "listener", display_name = "Listener" })))
            .RequireHost("api.spotify.com");
        _app.MapGet("/v1/me/player/currently-playing", (HttpRequest request) =>
            Signed(request, () => NothingPlays ? Results.NoContent() : Results.Json(new
            {
                is_playing = true,
                item = new
                {
                    type = "track",
                    id = TrackId,
                    name = "Song",
                    artists = new[] { new { name = "Artist A" }, new { name = "Artist B" } },
                    album = new { name = "Album", images = new[] { new { url = "https://images.example/cover.jpg" } } }
                }
            })))
            .RequireHost("api.spotify.com");
        _app.MapGet("/v1/me/tracks/contains", (HttpRequest request, string ids) =>
            Signed(request, () => Results.Json(ids.Split(',').Select(SavedTrackIds.Contains))))
            .RequireHost("api.spotify.com");
        _app.MapPut("/v1/me/tracks", (HttpRequest request, string ids) =>
            Signed(request, () =>
            {
                SavedTrackIds.UnionWith(ids.Split(','));
                return Results.Ok();
            }))
            .RequireHost("api.spotify.com");
        _app.MapGet("/releases.json", () => Results.Text(ReleasesJson, "application/json"))
            .RequireHost("updates.example");
    }

    /// <summary>
    /// SpotifyService's own client id, which the authorize URL and the token requests carry.
    /// </summary>
    public static string ClientId => ClientSetting("ClientId");

    /// <summary>
    /// The grant types of the token requests, in their order.
    /// </summary>
    public List<string> Grants { get; } = [];

    public HashSet<string> SavedTrackIds { get; } = [];

    /// <summary>
    /// When set, currently-playing answers 204.
    /// </summary>
    public bool NothingPlays { get; set; }

    public string ReleasesJson { get; set; } = "";

    public static async Task<TestWebServer> StartAsync()
    {
        var server = new TestWebServer();
        await server._app.StartAsync();
        return server;
    }

    public void AcceptRefreshToken(string refreshToken)
    {
        lock (_gate)
        {
            _refreshTokens.Add(refreshToken);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static string ClientSetting(string name) =>
        (string)typeof(SpotifyService).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    /// <summary>
    /// Issues an access token, with a refresh token for a code but none for a refresh, as the
    /// accounts service may.
    /// </summary>
    private async Task<IResult> Token(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        var client = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ClientId}:{ClientSetting("ClientSecret")}"));
        if (request.Headers.Authorization != $"Basic {client}")
        {
            return Results.Json(new { error = "invalid_client", error_description = "Invalid client" }, statusCode: 400);
        }

        lock (_gate)
        {
            var grant = form["grant_type"].ToString();
            Grants.Add(grant);
            var valid = grant switch
            {
                "authorization_code" => form["code"] == BrowserCode && form["redirect_uri"] == RedirectUri,
                "refresh_token" => _refreshTokens.Contains(form["refresh_token"].ToString()),
                _ => false
            };
            if (!valid)
            {
                return Results.Json(new { error = "invalid_grant", error_description = "Invalid grant" }, statusCode: 400);
            }

            var accessToken = $"access-{++_issued}";
            _accessTokens.Add(accessToken);
            if (grant == "refresh_token")
            {
                return Results.Json(new { access_token = accessToken, token_type = "Bearer", scope = "", expires_in = 3600 });
            }

            var refreshToken = $"refresh-{_issued}";
            _refreshTokens.Add(refreshToken);
            return Results.Json(new
            {
                access_token = accessToken, token_type = "Bearer", scope = "", expires_in = 3600, refresh_token = refreshToken
            });
        }
    }

    /// <summary>
    /// Answers only a call that carries an access token this server issued.
    /// </summary>
    private IResult Signed(HttpRequest request, Func<IResult> answer)
    {
        lock (_gate)
        {
            var token = request.Headers.Authorization.ToString();
            return token.StartsWith("Bearer ") && _accessTokens.Contains(token["Bearer ".Length..])
                ? answer()
                : Results.Json(new { error = new { status = 401, message = "Invalid access token" } }, statusCode: 401);
        }
    }
}

/// <summary>
/// Stands in for the Windows user's store (SecretService needs DPAPI, which runs only on Windows):
/// keeps each value as JSON in memory.
/// </summary>
internal sealed class MemorySecretService : ISecretService
{
    private readonly Dictionary<string, string> _values = [];

    public void Set<T>(string name, T value)
    {
        lock (_values)
        {
            _values[name] = JsonSerializer.Serialize(value);
        }
    }

    public T Get<T>(string name)
    {
        lock (_values)
        {
            return _values.TryGetValue(name, out var json) ? JsonSerializer.Deserialize<T>(json)! : default!;
        }
    }
}
