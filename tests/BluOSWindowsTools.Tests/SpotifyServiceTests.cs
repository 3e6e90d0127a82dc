using BluOSWindowsTools.Services.Secrets;
using BluOSWindowsTools.Services.Spotify;
using Xunit;

namespace BluOSWindowsTools.Tests;

public class SpotifyServiceTests : IDisposable
{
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
        _service.StopPolling();
        Directory.Delete(_dataFolder, true);
    }

    [Fact]
    public async Task Without_stored_tokens_nothing_is_restored_liked_or_read()
    {
        var changes = new List<bool>();
        _service.AuthenticationChanged += (_, isAuthenticated) => changes.Add(isAuthenticated);

        Assert.False(await _service.TryRestoreSessionAsync());
        Assert.False(_service.IsAuthenticated);
        Assert.Empty(changes);
        Assert.Equal((false, "Not authenticated"), await _service.LikeCurrentSongAsync());
        Assert.Null(await _service.GetCurrentTrackAsync());
    }
}
