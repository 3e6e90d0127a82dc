/*
 * Signs in to the Spotify Web API with the authorization code flow, persists the tokens through
 * the secret store, and polls what is playing. A session starts either in TryRestoreSessionAsync,
 * which rebuilds a client from stored tokens, or in StartLoginAsync, which opens the browser and a
 * local callback server whose OnAuthorizationCodeReceived handler exchanges the code. Both paths
 * set _spotify, raise AuthenticationChanged with true and start a timer that calls
 * GetCurrentTrackAsync and raises CurrentTrackChanged. Each token obtained or refreshed goes
 * through SaveTokens, and ClearTokens removes it and stops polling.
 */
using SpotifyAPI.Web;
using SpotifyAPI.Web.Auth;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using BluOSWindowsTools.Services.Secrets;

namespace BluOSWindowsTools.Services.Spotify;

internal class SpotifyService : ISpotifyService
{
    private const string ClientId = "YOUR_SPOTIFY_CLIENT_ID";
    private const string ClientSecret = "YOUR_SPOTIFY_CLIENT_SECRET";
    private const string SpotifyTokensSecretName = "SpotifyTokens";

    private static readonly Uri RedirectUri = new("http://127.0.0.1:5000/callback");

    /// <summary>
    /// Poll timer. StartPolling calls StopPolling first, so at most one timer exists.
    /// </summary>
    private System.Threading.Timer? _pollTimer;
    /// <summary>
    /// Callback server, alive only while a browser sign-in is pending.
    /// </summary>
    private EmbedIOAuthServer? _server;
    /// <summary>
    /// Null means not signed in. Every Spotify call in this class checks it first.
    /// </summary>
    private SpotifyClient? _spotify;

    private readonly ISecretService _secretService;

    public SpotifyService(ISecretService secretService)
    {
        _secretService = secretService;
    }

    /// <summary>
    /// Reflects only that a client object exists. No request is made to prove the token.
    /// </summary>
    public bool IsAuthenticated => _spotify != null;

    public event EventHandler<bool>? AuthenticationChanged;
    public event EventHandler<CurrentTrackInfo?>? CurrentTrackChanged;

    public void ClearTokens()
    {
        // Stores JSON null, so a later TryRestoreSessionAsync reads null and returns false.
        _secretService.Set<SpotifyTokens?>(SpotifyTokensSecretName, null);
        _spotify = null;
        StopPolling();
        AuthenticationChanged?.Invoke(this, false);
    }

    public async Task<bool> TryRestoreSessionAsync()
    {
        var tokens = _secretService.Get<SpotifyTokens>(SpotifyTokensSecretName);
        // Without a refresh token there is nothing to restore, so this returns false and raises no
        // event.
        if (tokens == null || string.IsNullOrEmpty(tokens.RefreshToken))
        {
            return false;
        }

        try
        {
            // Refresh if expired or near expiry
            if (DateTime.UtcNow >= tokens.ExpiresAt.AddMinutes(-5))
            {
                // With the five-minute margin, a token that has 4 minutes left is refreshed here,
                // while one with 6 minutes left is reused.
                var refreshRequest = new AuthorizationCodeRefreshRequest(ClientId, ClientSecret, tokens.RefreshToken);
                var refreshed = await new OAuthClient().RequestToken(refreshRequest);

                tokens.AccessToken = refreshed.AccessToken;
                tokens.ExpiresAt = DateTime.UtcNow.AddSeconds(refreshed.ExpiresIn);

                if (!string.IsNullOrEmpty(refreshed.RefreshToken))
                {
                    tokens.RefreshToken = refreshed.RefreshToken; // rotation support
                }

                // The refreshed tokens are saved before the client is built, so they stay stored
                // even if validation below fails.
                SaveTokens(new AuthorizationCodeTokenResponse
                {
                    AccessToken = tokens.AccessToken,
                    RefreshToken = tokens.RefreshToken,
                    ExpiresIn = refreshed.ExpiresIn
                });
            }

            // An empty access token that was not refreshed above counts as a broken login and is
            // wiped.
            if (string.IsNullOrEmpty(tokens.AccessToken))
            {
                ClearTokens();
                return false;
            }

            // ExpiresIn is rebuilt from the time left, floored at 1 second. For example, a stored
            // expiry 20 minutes ahead gives 1200.
            var authenticator = new AuthorizationCodeAuthenticator(ClientId, ClientSecret, new AuthorizationCodeTokenResponse
            {
                AccessToken = tokens.AccessToken,
                RefreshToken = tokens.RefreshToken,
                ExpiresIn = Math.Max(1, (int)(tokens.ExpiresAt - DateTime.UtcNow).TotalSeconds),
                TokenType = "Bearer"
            });

            // SpotifyAPI handles automatic token refresh internally via its authenticator
            authenticator.TokenRefreshed += (_, t) => SaveTokens(t);

            var config = SpotifyClientConfig.CreateDefault().WithAuthenticator(authenticator);
            _spotify = new SpotifyClient(config);

            // Validate the session by fetching a lightweight endpoint
            await _spotify.UserProfile.Current();

            // Raised only after the profile call succeeded.
            AuthenticationChanged?.Invoke(this, true);
            StartPolling();
            return true;
        }
        catch (SpotifyAPI.Web.APIException ex) when (ex.Response is not { StatusCode: >= HttpStatusCode.InternalServerError })
        {
            // A refusal clears the stored login; a server error (5xx) goes on to the catch below.
            ClearTokens();
            // An APIException carrying no Response also matches the filter, so it too clears the
            // tokens.
            return false;
        }
        catch (Exception)
        {
            // A network or server failure keeps the stored login, so the next start can restore it.
            _spotify = null;
            // No event is raised and no polling starts, so listeners keep their previous state.
            return false;
        }
    }

    public async Task StartLoginAsync()
    {
        // A sign-in still waiting for its callback is stopped first, so the port is free again.
        if (_server != null)
        {
            await _server.Stop();
        }

        // The server listens on the port used in RedirectUri, where the browser is sent back after
        // sign-in.
        _server = new EmbedIOAuthServer(RedirectUri, 5000);
        await _server.Start();

        _server.AuthorizationCodeReceived += OnAuthorizationCodeReceived;
        _server.ErrorReceived += OnErrorReceived;

        // The scopes cover the library check and save calls and the currently-playing reads made
        // by this class.
        var loginRequest = new LoginRequest(RedirectUri, ClientId, LoginRequest.ResponseType.Code)
        {
            Scope = new[]
            {
                Scopes.UserLibraryModify,
                Scopes.UserLibraryRead,
                Scopes.UserReadCurrentlyPlaying,
                Scopes.UserReadPlaybackState
            }
        };

        // UseShellExecute lets Windows open the URL in the default browser. The method returns at
        // once, and the result arrives in OnAuthorizationCodeReceived or OnErrorReceived.
        Process.Start(new ProcessStartInfo(loginRequest.ToUri().ToString())
        {
            UseShellExecute = true
        });
    }

    public void StopPolling()
    {
        // Disposing stops further ticks. A callback already running can still finish and raise
        // CurrentTrackChanged.
        _pollTimer?.Dispose();
        _pollTimer = null;
    }
 
    public async Task<(bool success, string message)> LikeCurrentSongAsync()
    {
        if (_spotify == null)
        {
            return (false, "Not authenticated");
        }

        try
        {
            // Episodes are requested too, but only a FullTrack item passes the check below, so a
            // podcast gives "No track currently playing".
            var currentPlayback = await _spotify.Player.GetCurrentlyPlaying(new PlayerCurrentlyPlayingRequest(
                PlayerCurrentlyPlayingRequest.AdditionalTypes.Track | PlayerCurrentlyPlayingRequest.AdditionalTypes.Episode));

            var item = currentPlayback?.Item;

            if (item is not FullTrack track)
            {
                return (false, "No track currently playing");
            }

            // Check if already liked
            var alreadyLiked = await _spotify.Library.CheckTracks(new LibraryCheckTracksRequest(new List<string>{track.Id}));
            // A track that is already saved counts as success, and no second save is sent.
            if (alreadyLiked.Any(x => x))
            {
                return (true, $"Already liked: {track.Name}");
            }

            await _spotify.Library.SaveTracks(new LibrarySaveTracksRequest(new List<string>{track.Id}));
            var artists = string.Join(", ", track.Artists.Select(a => a.Name));
            return (true, $"Liked: {track.Name} - {artists}");
        }
        catch (Exception ex)
        {
            // Every failure becomes a false result carrying the exception text. Nothing is thrown
            // to the caller.
            return (false, $"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns null when not signed in, when nothing or a non-track is playing, and on any
    /// exception. Callers cannot tell these cases apart.
    /// </summary>
    public async Task<CurrentTrackInfo?> GetCurrentTrackAsync()
    {
        if (_spotify == null)
        {
            return null;
        }

        try
        {
            var currentPlayback = await _spotify.Player.GetCurrentlyPlaying(new PlayerCurrentlyPlayingRequest(
                PlayerCurrentlyPlayingRequest.AdditionalTypes.Track | PlayerCurrentlyPlayingRequest.AdditionalTypes.Episode));

            if (currentPlayback?.Item is not FullTrack track)
            {
                return null;
            }

            // Check if liked
            var likedCheck = await _spotify.Library.CheckTracks(new LibraryCheckTracksRequest(new List<string>{track.Id}));
            // An empty result list gives false, so the track then shows as not liked.
            var isLiked = likedCheck.FirstOrDefault();

            return new CurrentTrackInfo
            {
                TrackName = track.Name,
                Artists = string.Join(", ", track.Artists.Select(a => a.Name)),
                AlbumName = track.Album.Name,
                AlbumArtUrl = track.Album.Images.FirstOrDefault()?.Url,
                IsLiked = isLiked,
                IsPlaying = currentPlayback.IsPlaying
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Stops the server first so its port is free for a later login, then exchanges the one-time
    /// code for tokens.
    /// </summary>
    private async Task OnAuthorizationCodeReceived(object sender, AuthorizationCodeResponse response)
    {
        await _server!.Stop();

        var tokenResponse = await new OAuthClient().RequestToken(
            new AuthorizationCodeTokenRequest(ClientId, ClientSecret, response.Code, RedirectUri));

        SaveTokens(tokenResponse);

        var authenticator = new AuthorizationCodeAuthenticator(ClientId, ClientSecret, tokenResponse);
        // Each automatic refresh by the library is written back to the store, so a restart can
        // restore the newest tokens.
        authenticator.TokenRefreshed += (_, t) => SaveTokens(t);

        var config = SpotifyClientConfig.CreateDefault().WithAuthenticator(authenticator);
        _spotify = new SpotifyClient(config);

        // Unlike the restore path, no validation request is made before the event is raised.
        AuthenticationChanged?.Invoke(this, true);
        StartPolling();
    }

    /// <summary>
    /// The absolute expiry is counted from the time of saving: ExpiresIn 3600 gives one hour after
    /// this call.
    /// </summary>
    private void SaveTokens(AuthorizationCodeTokenResponse tokens)
    {
        var store = new SpotifyTokens
        {
            AccessToken = tokens.AccessToken,
            RefreshToken = tokens.RefreshToken,
            ExpiresAt = DateTime.UtcNow.AddSeconds(tokens.ExpiresIn)
        };

        _secretService.Set(SpotifyTokensSecretName, store);
    }

    /// <summary>
    /// The error text and state are not inspected. Any error is reported as not authenticated.
    /// </summary>
    private async Task OnErrorReceived(object sender, string error, string state)
    {
        await _server!.Stop();
        AuthenticationChanged?.Invoke(this, false);
        StopPolling();
    }

    private void StartPolling()
    {
        StopPolling();
        // The first poll runs at once (due time zero), then every 3 seconds on a thread-pool
        // thread, so CurrentTrackChanged handlers run off the UI thread.
        _pollTimer = new System.Threading.Timer(async _ =>
        {
            await PollCurrentTrack();
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(3));
    }

    private async Task PollCurrentTrack()
    {
        var track = await GetCurrentTrackAsync();
        // Raised on every tick, including null and unchanged tracks.
        CurrentTrackChanged?.Invoke(this, track);
    }
}

/// <summary>
/// Persisted token shape. ExpiresAt is an absolute UTC time, set by SaveTokens or by the refresh in
/// TryRestoreSessionAsync.
/// </summary>
public class SpotifyTokens
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
}
