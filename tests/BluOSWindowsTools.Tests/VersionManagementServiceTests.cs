/*
 * Tests VersionManagementService: version display formatting, and update checks with and without
 * the update server. While TestWebServer is running it serves ReleasesJson for updates.example,
 * and the test switches that JSON between a newer release, an older one, malformed text, and a
 * list whose latest entry names a version that is not among the releases.
 */
using BluOSWindowsTools.Services.VersionManagement;
using Xunit;

namespace BluOSWindowsTools.Tests;

[Collection(TestWebServer.Collection)]
public class VersionManagementServiceTests
{
    /// <summary>
    /// A new service for each test, since xUnit creates a new class instance per test.
    /// </summary>
    private readonly IVersionManagementService _service = new VersionManagementService();

    [Theory]
    [InlineData("1.2.3", "v1.2.3")]
    [InlineData("1.2.0-beta", "v1.2 beta")]
    public void GetDisplayVersion_formats_release_and_prerelease(string version, string expected)
    {
        Assert.Equal(expected, _service.GetDisplayVersion(version));
    }

    [Fact]
    public async Task CheckForUpdatesAsync_without_the_update_server_fails_with_a_message()
    {
        // Runs with no TestWebServer listening; the shared collection keeps tests that start the
        // server from running at the same time.
        var result = await _service.CheckForUpdatesAsync();

        Assert.False(result.IsSuccess);
        Assert.StartsWith("Unable to connect to update server", result.ErrorMessage);
    }

    /// <summary>
    /// The running version is the test runner's, so the releases lie far on either side of it.
    /// </summary>
    [Fact]
    public async Task CheckForUpdatesAsync_reads_the_update_servers_release_list()
    {
        await using var server = await TestWebServer.StartAsync();

        server.ReleasesJson = Releases("99.0.0", "99.0.0");
        var newer = await _service.CheckForUpdatesAsync();
        Assert.True(newer.IsSuccess, newer.ErrorMessage);
        Assert.True(newer.IsUpdateAvailable);
        // The download URL is the update host, then /downloads/, then the release's fileName.
        Assert.Equal("https://updates.example/downloads/Setup-99.0.0.exe", newer.LatestRelease?.DownloadUrl);

        server.ReleasesJson = Releases("0.1.0", "0.1.0");
        var older = await _service.CheckForUpdatesAsync();
        Assert.True(older.IsSuccess, older.ErrorMessage);
        Assert.False(older.IsUpdateAvailable);

        server.ReleasesJson = "{ not json";
        Assert.Equal("Invalid response from update server.", (await _service.CheckForUpdatesAsync()).ErrorMessage);

        server.ReleasesJson = Releases("2.0.0", "1.0.0");
        // "latest" names 2.0.0, but the list holds only 1.0.0, so the release information cannot
        // be resolved.
        Assert.Equal("Unable to parse release information.", (await _service.CheckForUpdatesAsync()).ErrorMessage);
    }

    private static string Releases(string latest, string version) =>
        $$"""{"latest":"{{latest}}","releases":[{"version":"{{version}}","fileName":"Setup-{{version}}.exe"}]}""";
}
