using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using SpotifyAPI.Web;
using SpotifyAPI.Web.Auth;

namespace BluOSWindowsTools.Services.Spotify;

/// <summary>
/// Service interface for Spotify integration and authentication
/// </summary>
public interface ISpotifyService
{
    /// <summary>
    /// Gets whether the user is currently authenticated with Spotify
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// Event raised when authentication state changes
    /// </summary>
    event EventHandler<bool> AuthenticationChanged;

    /// <summary>
    /// Event raised when current track changes (for polling)
    /// </summary>
    event EventHandler<CurrentTrackInfo>? CurrentTrackChanged;

    /// <summary>
    /// Clears stored tokens
    /// </summary>
    void ClearTokens();

    /// <summary>
    /// Attempts to restore Spotify session from saved tokens
    /// </summary>
    /// <returns>True if session was restored, false otherwise</returns>
    Task<bool> TryRestoreSessionAsync();

    /// <summary>
    /// Starts the Spotify OAuth login flow
    /// </summary>
    Task StartLoginAsync();

    /// <summary>
    /// Likes the current song on Spotify
    /// </summary>
    /// <returns>Tuple with success status and a message</returns>
    Task<(bool success, string message)> LikeCurrentSongAsync();

    /// <summary>
    /// Gets current track information from Spotify
    /// </summary>
    /// <returns>Current track info or null if not authenticated/playing</returns>
    Task<CurrentTrackInfo?> GetCurrentTrackAsync();

    /// <summary>
    /// Stops the polling service
    /// </summary>
    void StopPolling();
}
