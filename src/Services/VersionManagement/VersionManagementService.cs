/*
 * Reads the running version from the entry assembly's informational version, formats it for
 * display, and checks a remote release list for a newer release. CheckForUpdatesAsync downloads
 * and parses the list, rewrites each file name into a download URL, picks the entry whose version
 * equals the "latest" field, and compares it with the current version through IsNewerVersion and
 * CleanVersion. Failures come back as an UpdateCheckResult with ErrorMessage set, not as
 * exceptions.
 */
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace BluOSWindowsTools.Services.VersionManagement;

internal class VersionManagementService : IVersionManagementService
{
    private const string ReleasesUrl = "https://updates.example/releases.json";
    private static readonly HttpClient HttpClient = new();

    public string GetCurrentVersion()
    {
        // "Unknown" when there is no entry assembly or no informational version attribute.
        var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "Unknown";
        return version;
    }

    public string GetDisplayVersion(string? version)
    {
        version ??= GetCurrentVersion();
        // Expects at least three dot-separated parts. "1.4.2" gives "v1.4.2", and "1.4.0-beta"
        // gives "v1.4 beta", dropping the third number.
        string[] parts = version.Split('.');
        var displayVersion = new StringBuilder($"v{parts[0]}.{parts[1]}");
        string thirdPart = parts[2];
        if (thirdPart.Contains("-"))
        {
            string[] subParts = thirdPart.Split("-");
            displayVersion.Append($" {subParts[1]}");
        }
        else
        {
            displayVersion.Append($".{thirdPart}");
        }
        
        return displayVersion.ToString();
    }

    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        try
        {
            var json = await HttpClient.GetStringAsync(ReleasesUrl);
            var releases = JsonSerializer.Deserialize<ReleasesJsonModel>(json);

            if (releases?.Releases != null)
            {
                foreach (ReleaseJsonModel releaseJsonModel in releases.Releases)
                {
                    // Mutates the parsed models, so LatestRelease returned below already carries
                    // the full URL.
                    releaseJsonModel.DownloadUrl = $"https://updates.example/downloads/{releaseJsonModel.DownloadUrl}";
                }
            }

            // Exact string match on the version. A missing list or no match gives the parse error
            // result.
            var latestRelease = releases?.Releases?.FirstOrDefault(r => r.Version == releases.LatestVersion);
            if (latestRelease == null)
            {
                return new UpdateCheckResult { ErrorMessage = "Unable to parse release information." };
            }

            var currentVersion = GetCurrentVersion();
            var isNewer = IsNewerVersion(latestRelease.Version, currentVersion);

            return new UpdateCheckResult
            {
                IsUpdateAvailable = isNewer,
                LatestRelease = latestRelease
            };
        }
        catch (HttpRequestException ex)
        {
            return new UpdateCheckResult { ErrorMessage = $"Unable to connect to update server: {ex.Message}" };
        }
        catch (JsonException)
        {
            return new UpdateCheckResult { ErrorMessage = "Invalid response from update server." };
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult { ErrorMessage = $"An error occurred: {ex.Message}" };
        }
    }

    private static bool IsNewerVersion(string latestVersion, string currentVersion)
    {
        // Clean up version strings (remove build metadata)
        var cleanLatest = CleanVersion(latestVersion);
        var cleanCurrent = CleanVersion(currentVersion);

        // If either string fails to parse, no update is reported. With a current version of
        // "Unknown", for example, the check always says there is none. "1.5.0" against "1.4.2+abc"
        // compares 1.5.0 with 1.4.2 and returns true.
        if (Version.TryParse(cleanLatest, out var latest) && Version.TryParse(cleanCurrent, out var current))
        {
            return latest > current;
        }

        return false;
    }

    /// <summary>
    /// "1.4.2+abc" and "1.4.2-beta" become "1.4.2". A '+' or '-' at index 0 is left in place, so
    /// that string then fails to parse.
    /// </summary>
    private static string CleanVersion(string version)
    {
        // Remove build metadata and pre-release suffix (everything after + or -)
        var plusIndex = version.IndexOfAny(['+', '-']);
        if (plusIndex > 0)
        {
            version = version.Substring(0, plusIndex);
        }

        return version;
    }
}
