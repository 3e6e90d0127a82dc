using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;

namespace BluOSWindowsTools.Services.VersionManagement;

/// <summary>
/// Service interface for managing application version information and checking for updates.
/// </summary>
public interface IVersionManagementService
{
    /// <summary>
    /// Gets the current application version.
    /// </summary>
    /// <returns>The current version string.</returns>
    string GetCurrentVersion();
    
    /// <summary>
    /// Gets the current version formatted for display.
    /// </summary>
    /// <param name="version">Optional version string to format. If null, uses assembly version.</param>
    /// <returns>Formatted version string for display.</returns>
    string GetDisplayVersion(string? version = null);

    /// <summary>
    /// Checks for application updates.
    /// </summary>
    /// <returns>Update information including available version and download URL.</returns>
    Task<UpdateCheckResult> CheckForUpdatesAsync();
}
