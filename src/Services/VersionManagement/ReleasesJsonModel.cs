/*
 * Shape of the remote release list. Property names follow the JSON keys given in the attributes.
 */
using System.Text.Json.Serialization;

namespace BluOSWindowsTools.Services.VersionManagement;

public class ReleasesJsonModel
{
    [JsonPropertyName("latest")]
    public string? LatestVersion { get; set; }

    [JsonPropertyName("releases")]
    public ReleaseJsonModel[]? Releases { get; set; }
}

public class ReleaseJsonModel
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Filled from the JSON "fileName". CheckForUpdatesAsync then prefixes it with the download
    /// base, so afterwards it holds a full URL.
    /// </summary>
    [JsonPropertyName("fileName")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonPropertyName("releaseNotes")]
    public string? ReleaseNotes { get; set; }

    [JsonPropertyName("releaseDate")]
    public string? ReleaseDate { get; set; }
}
