using BluOSWindowsTools.Services.VersionManagement;
using Xunit;

namespace BluOSWindowsTools.Tests;

public class VersionManagementServiceTests
{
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
        var result = await _service.CheckForUpdatesAsync();

        Assert.False(result.IsSuccess);
        Assert.StartsWith("Unable to connect to update server", result.ErrorMessage);
    }
}
