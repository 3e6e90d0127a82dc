/*
 * Checks player discovery, selection and volume control in PlayerOrchestrationService against two
 * StandInPlayer instances that are found over mDNS. xUnit builds a new instance of this class for
 * each test, so every test starts with fresh players and a fresh service and rediscovers them.
 * Errors the service raises are collected in _errors. Discover and NextVolumeChange turn the
 * service's events into awaitable results, each bounded by EventTimeout.
 */
using System.Net;
using Blu4Net;
using BluOSPlayer;
using BluOSWindowsTools.Services.PlayerOrchestration;
using Makaretu.Dns;
using Xunit;

namespace BluOSWindowsTools.Tests;

/// <summary>
/// Runs against two stand-in players found by mDNS, so only inside the private network namespace
/// that test.sh makes.
/// </summary>
public class PlayerOrchestrationServiceTests : IDisposable
{
    /// <summary>
    /// Bounds each wait on a service event, so a missing event fails the test after ten seconds
    /// instead of hanging it.
    /// </summary>
    private static readonly TimeSpan EventTimeout = TimeSpan.FromSeconds(10);

    private readonly StandInPlayer _livingRoom = new("Living Room");
    private readonly StandInPlayer _kitchen = new("Kitchen");
    private readonly PlayerOrchestrationService _service = new();
    /// <summary>
    /// Filled by the ErrorOccurred handler, which takes a lock on the list because the service may
    /// raise the event from another thread.
    /// </summary>
    private readonly List<string> _errors = [];

    public PlayerOrchestrationServiceTests()
    {
        _service.ErrorOccurred += (_, message) => { lock (_errors) _errors.Add(message); };
    }

    public void Dispose()
    {
        // The service is disposed before the players it talks to.
        _service.Dispose();
        _livingRoom.Dispose();
        _kitchen.Dispose();
    }

    [Fact]
    public async Task DiscoverPlayersAsync_finds_both_players_and_leaves_out_an_unreachable_one()
    {
        // A third player, advertised but refusing connections: nothing listens on port 9 here.
        using var mdns = new MulticastService();
        using var garage = new ServiceDiscovery(mdns);
        // Advertised under the same _musc._tcp service type as the players, so discovery sees it
        // but cannot connect to it.
        garage.Advertise(new ServiceProfile("Garage", "_musc._tcp", 9, [IPAddress.Loopback]));
        // Starts answering mDNS queries, which has to happen before Discover runs.
        mdns.Start();

        var completed = await Discover();

        Assert.True(completed.Success, completed.ErrorMessage);
        // Order() sorts the names, so the check does not depend on the order in which players
        // answered.
        Assert.Equal(["Kitchen", "Living Room"], _service.Players.Select(p => p.Name).Order());
    }

    [Fact]
    public async Task SelectPlayer_by_name_selects_a_known_player_and_keeps_it_for_an_unknown_name()
    {
        await Discover();

        Assert.True(_service.SelectPlayer("Kitchen"));
        Assert.Equal("Kitchen", _service.SelectedPlayer?.Name);
        // No player named "Garage" is advertised in this test, so the call fails and the earlier
        // selection is kept.
        Assert.False(_service.SelectPlayer("Garage"));
        Assert.Equal("Kitchen", _service.SelectedPlayer?.Name);
    }

    [Fact]
    public async Task Volume_steps_move_the_selected_player_by_half_a_decibel_and_are_reported()
    {
        await Discover();
        _service.SelectPlayer("Kitchen");
        var start = await _service.GetCurrentVolumeAsync();
        Assert.Equal(_kitchen.Decibel, start?.Decibel);
        // Lets the volume subscription start its long poll before the level moves.
        await Task.Delay(500);

        // Worked example: if the kitchen player starts at -20 dB, one step up reports -19.5 dB,
        // and the step down brings it back to -20 dB.
        var up = await NextVolumeChange(_service.IncreaseVolumeAsync);
        Assert.Equal(start!.Decibel + 0.5, up.Decibel);
        Assert.Equal(up.Decibel, _kitchen.Decibel);
        // The percentage carried by the event must match a fresh read of the current volume.
        Assert.Equal((await _service.GetCurrentVolumeAsync())?.Percentage, up.Percentage);

        var down = await NextVolumeChange(_service.DecreaseVolumeAsync);
        Assert.Equal(start.Decibel, down.Decibel);
        // Both stand-ins start at the same level; the one not selected never moves.
        Assert.Equal(start.Decibel, _livingRoom.Decibel);
        Assert.Empty(_errors);
    }

    [Fact]
    public async Task ClearSelection_stops_the_volume_reports()
    {
        await Discover();
        _service.SelectPlayer("Kitchen");
        await Task.Delay(500);
        var reports = 0;
        // Counted with Interlocked because the handler may run on the thread of the volume
        // subscription.
        _service.VolumeChanged += (_, _) => Interlocked.Increment(ref reports);

        _service.ClearSelection();
        // Connects to the kitchen player directly, bypassing the service, so its level changes
        // while nothing is selected.
        var kitchen = await BluPlayer.Connect(_kitchen.Endpoint, System.Globalization.CultureInfo.InvariantCulture);
        await kitchen.AdjustVolumeDb(1);
        // Gives any leftover subscription a second to report the change before the count is
        // checked.
        await Task.Delay(1000);

        Assert.Null(_service.SelectedPlayer);
        Assert.Equal(0, reports);
        Assert.Empty(_errors);
    }

    [Fact]
    public async Task A_stopped_player_reports_errors_and_no_volume()
    {
        await Discover();
        _service.SelectPlayer("Kitchen");
        // Stops the selected player, so the next request from the service cannot reach it.
        _kitchen.Dispose();

        // The failure comes back through ErrorOccurred rather than as an exception; if this call
        // threw, the test would fail here.
        await _service.IncreaseVolumeAsync();

        lock (_errors)
        {
            Assert.Contains(_errors, message => message.StartsWith("Failed to increase volume: "));
        }
        // A player that cannot be reached yields null rather than an exception.
        Assert.Null(await _service.GetCurrentVolumeAsync());
    }

    private async Task<PlayerDiscoveryEventArgs> Discover()
    {
        var completed = new TaskCompletionSource<PlayerDiscoveryEventArgs>();
        // The handler is attached before discovery starts, so a completion raised during
        // DiscoverPlayersAsync is still caught.
        _service.DiscoveryCompleted += (_, e) => completed.TrySetResult(e);
        await _service.DiscoverPlayersAsync();
        return await completed.Task.WaitAsync(EventTimeout);
    }

    private async Task<VolumeChangedEventArgs> NextVolumeChange(Func<Task> change)
    {
        var changed = new TaskCompletionSource<VolumeChangedEventArgs>();
        EventHandler<VolumeChangedEventArgs> handler = (_, e) => changed.TrySetResult(e);
        _service.VolumeChanged += handler;
        await change();
        // The handler is attached before change() runs, so an event raised during the call is not
        // missed.
        var result = await changed.Task.WaitAsync(EventTimeout);
        // Detached afterwards, so later volume changes do not reach a source that has already
        // completed.
        _service.VolumeChanged -= handler;
        return result;
    }
}
