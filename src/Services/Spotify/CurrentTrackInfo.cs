/*
 * Snapshot of one playing track, filled by SpotifyService.GetCurrentTrackAsync. The string fields
 * default to empty, and the album art URL may be null.
 */
namespace BluOSWindowsTools.Services.Spotify;

public class CurrentTrackInfo
{
    public string TrackName { get; set; } = "";
    public string Artists { get; set; } = "";
    public string AlbumName { get; set; } = "";
    public string? AlbumArtUrl { get; set; }
    public bool IsLiked { get; set; }
    public bool IsPlaying { get; set; }
}
