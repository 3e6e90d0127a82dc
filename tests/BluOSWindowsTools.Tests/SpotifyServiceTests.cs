/*
 * Covers SpotifyService in two ways. SpotifyServiceTests uses the real SecretService with its data
 * folder pointed at an empty temporary directory, and checks that without tokens the service stays
 * signed out and refuses to like or read tracks. SpotifySignInTests uses MemorySecretService and a
 * TestWebServer started in InitializeAsync. It follows sign-in through StartLoginAsync and the
 * browser helper, checks the resulting AuthenticationChanged event, and inspects the stored
 * tokens, the browser URL file and the server's recorded grants and saved tracks.
 */
using BluOSWindowsTools.Services.Secrets;
using BluOSWindowsTools.Services.Spotify;
using Xunit;

namespace BluOSWindowsTools.Tests;

public class SpotifyServiceTests : IDisposable
{
    /// <summary>
    /// A new empty temporary directory for each test instance; Dispose deletes it together with its
    /// contents.
    /// </summary>
    private readonly string _dataFolder = Directory.CreateTempSubdirectory().FullName;
    private readonly SpotifyService _service;

    public SpotifyServiceTests()
    {
        // The local application data folder on Linux, where SecretService keeps the tokens.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataFolder);
        _service = new SpotifyService(new SecretService());
    }

    public void Dispose()
    {
        // Polling is stopped before the folder is removed.
        _service.StopPolling();
        Directory.Delete(_dataFolder, true);
    }

    [Fact]
    public async Task Without_stored_tokens_nothing_is_restored_liked_or_read()
    {
        var changes = new List<bool>();
        _service.AuthenticationChanged += (_, isAuthenticated) => changes.Add(isAuthenticated);

        // With nothing stored, restoring fails without raising AuthenticationChanged, as the empty
        // change list confirms.
        Assert.False(await _service.TryRestoreSessionAsync());
        Assert.False(_service.IsAuthenticated);
        Assert.Empty(changes);
        // Liking returns a failure tuple with a message instead of throwing.
        Assert.Equal((false, "Not authenticated"), await _service.LikeCurrentSongAsync());
        Assert.Null(await _service.GetCurrentTrackAsync());
    }
}

/// <summary>
/// Signs in, reads and likes against TestWebServer, with the browser played by browser/xdg-open.
/// </summary>
[Collection(TestWebServer.Collection)]
public class SpotifySignInTests : IAsyncLifetime
{
    /// <summary>
    /// The name under which SpotifyService keeps its tokens, read back here to inspect them.
    /// </summary>
    private const string TokensName = "SpotifyTokens";
    private static readonly TimeSpan EventTimeout = TimeSpan.FromSeconds(10);

    private readonly MemorySecretService _store = new();
    private readonly SpotifyService _service;
    /// <summary>
    /// GetTempFileName creates the file empty; after a sign-in it holds the URL the browser helper
    /// was asked to open.
    /// </summary>
    private readonly string _browserUrlFile = Path.GetTempFileName();
    /// <summary>
    /// Assigned in InitializeAsync; the restore test replaces it with a new server after stopping
    /// the first one.
    /// </summary>
    private TestWebServer _server = null!;

    public SpotifySignInTests()
    {
        _service = new SpotifyService(_store);
        // The environment variable is process-wide and is set before any login starts.
        Environment.SetEnvironmentVariable("BROWSER_URL_FILE", _browserUrlFile);
    }

    public async Task InitializeAsync() => _server = await TestWebServer.StartAsync();

    public async Task DisposeAsync()
    {
        _service.StopPolling();
        await _server.DisposeAsync();
        File.Delete(_browserUrlFile);
    }

    [Fact]
    public async Task Sign_in_in_the_browser_stores_the_tokens_and_shows_the_song_playing()
    {
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raises CurrentTrackChanged.
        var track = new TaskCompletionSource<CurrentTrackInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Null reports are skipped, so the wait ends only when a real track arrives.
        _service.CurrentTrackChanged += (_, current) => { if (current != null) track.TrySetResult(current); };

        // Asked a second time before the first browser came back: the sign-in starts over.
        await _service.StartLoginAsync();
        await SignIn();

        var tokens = _store.Get<SpotifyTokens>(TokensName);
        // The server numbers its tokens from 1 within each instance, so the code exchange in this
        // test yields access-1 and refresh-1.
        Assert.Equal(("access-1", "refresh-1"), (tokens.AccessToken, tokens.RefreshToken));
        var current = await track.Task.WaitAsync(EventTimeout);
        // The artists are joined with ", ", and IsLiked is false because the server has no saved
        // tracks yet.
        Assert.Equal(("Song", "Artist A, Artist B", "Album", "https://images.example/cover.jpg", false, true),
            (current.TrackName, current.Artists, current.AlbumName, current.AlbumArtUrl, current.IsLiked, current.IsPlaying));

        // Trim drops any trailing newline the browser helper wrote after the URL.
        var authorize = new Uri(File.ReadAllText(_browserUrlFile).Trim());
        // Splits the query by hand into names and unescaped values; each pair must contain '=' or
        // pair[1] throws.
        var query = authorize.Query.TrimStart('?').Split('&').Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]));
        Assert.Equal("https://accounts.spotify.com/authorize", authorize.GetLeftPart(UriPartial.Path));
        Assert.Equal(TestWebServer.ClientId, query["client_id"]);
        Assert.Equal("code", query["response_type"]);
        Assert.Equal(TestWebServer.RedirectUri, query["redirect_uri"]);
        // The scopes are sorted first, so their order in the URL does not matter.
        Assert.Equal(["user-library-modify", "user-library-read", "user-read-currently-playing", "user-read-playback-state"],
            query["scope"].Split(' ').Order());
    }

    [Fact]
    public async Task Like_saves_the_song_playing_once_and_needs_a_song()
    {
        await SignIn();

        // The contains check answers false, so the service saves the track and reports it as "name
        // - artists".
        Assert.Equal((true, "Liked: Song - Artist A, Artist B"), await _service.LikeCurrentSongAsync());
        Assert.Contains(TestWebServer.TrackId, _server.SavedTrackIds);
        // The second time, the contains check finds the saved id, so nothing is saved and the
        // message changes.
        Assert.Equal((true, "Already liked: Song"), await _service.LikeCurrentSongAsync());

        // currently-playing now answers 204, which the service treats as no track.
        _server.NothingPlays = true;
        Assert.Equal((false, "No track currently playing"), await _service.LikeCurrentSongAsync());
    }

    [Fact]
    public async Task Restore_refreshes_expired_tokens_keeps_them_offline_clears_refused_ones_and_disconnect_signs_out()
    {
        var changes = new List<bool>();
        _service.AuthenticationChanged += (_, isAuthenticated) => changes.Add(isAuthenticated);
        // Only this refresh token is accepted; any other refresh grant gets invalid_grant.
        _server.AcceptRefreshToken("stored-refresh");
        // An expiry an hour in the past makes the restore refresh the tokens before using them.
        StoreExpiredTokens("stored-refresh");

        Assert.True(await _service.TryRestoreSessionAsync());
        // Exactly one token request was made, a refresh, and no code exchange.
        Assert.Equal(["refresh_token"], _server.Grants);
        var tokens = _store.Get<SpotifyTokens>(TokensName);
        // The refresh answer carries no refresh_token, so the stored one is kept alongside the new
        // access-1.
        Assert.Equal(("access-1", "stored-refresh"), (tokens.AccessToken, tokens.RefreshToken));

        _service.ClearTokens();
        Assert.False(_service.IsAuthenticated);
        // The restore raised true and ClearTokens raised false.
        Assert.Equal([true, false], changes);

        // Offline: the stored login stays for the next start.
        StoreExpiredTokens("kept-refresh");
        // With the server stopped, the refresh request cannot be answered.
        await _server.DisposeAsync();
        Assert.False(await _service.TryRestoreSessionAsync());
        Assert.False(_service.IsAuthenticated);
        Assert.Equal("kept-refresh", _store.Get<SpotifyTokens?>(TokensName)?.RefreshToken);
        // The new server has empty token sets, so refused-refresh below is rejected with
        // invalid_grant.
        _server = await TestWebServer.StartAsync();

        StoreExpiredTokens("refused-refresh");
        Assert.False(await _service.TryRestoreSessionAsync());
        Assert.False(_service.IsAuthenticated);
        // After a refused refresh the stored entry is gone, and Get returns default.
        Assert.Null(_store.Get<SpotifyTokens?>(TokensName));
    }

    private void StoreExpiredTokens(string refreshToken)
    {
        // Overwrites any tokens stored under the same name.
        _store.Set(TokensName, new SpotifyTokens
        {
            AccessToken = "expired-access",
            RefreshToken = refreshToken,
            ExpiresAt = DateTime.UtcNow.AddHours(-1)
        });
    }

    private async Task SignIn()
    {
        var signedIn = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult because the handler stays attached, and later changes such as ClearTokens
        // would raise it again.
        _service.AuthenticationChanged += (_, isAuthenticated) => signedIn.TrySetResult(isAuthenticated);

        await _service.StartLoginAsync();

        // StartLoginAsync only starts the sign-in; its completion is observed through
        // AuthenticationChanged.
        Assert.True(await signedIn.Task.WaitAsync(EventTimeout));
    }
}
