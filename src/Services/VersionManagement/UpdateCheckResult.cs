/*
 * Outcome of an update check. IsSuccess is true exactly when ErrorMessage is null.
 */
namespace BluOSWindowsTools.Services.VersionManagement;

public class UpdateCheckResult
{
    public bool IsUpdateAvailable { get; set; }
    public ReleaseJsonModel? LatestRelease { get; set; }
    public string? ErrorMessage { get; set; }
    public bool IsSuccess => ErrorMessage == null;
}
