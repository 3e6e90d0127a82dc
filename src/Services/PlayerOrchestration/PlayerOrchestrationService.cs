/*
 * Discovers BluOS players on the network, keeps the connected ones in an observable list, and
 * applies volume changes to one selected player. DiscoverPlayersAsync fills Players and raises
 * DiscoveryCompleted with either success or the error message. Selecting a player replaces the
 * volume subscription, so VolumeChanged follows the current selection. Volume calls do nothing
 * without a selection, and their failures go to ErrorOccurred instead of being thrown.
 */
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using Blu4Net;

namespace BluOSWindowsTools.Services.PlayerOrchestration;

/// <summary>
/// Implementation of IPlayerOrchestrationService
/// </summary>
public class PlayerOrchestrationService : IPlayerOrchestrationService
{

    public ObservableCollection<BluPlayer> Players { get; } = [];
    public BluPlayer? SelectedPlayer { get; private set; }

    /// <summary>
    /// Each increase or decrease call moves the volume by this many decibels, so four increases
    /// raise it by 2 dB.
    /// </summary>
    private const double VolumeStepDb = 0.5;
    private bool _disposed;
    private IDisposable? _volumeChangesSubscription;

    public event EventHandler<VolumeChangedEventArgs>? VolumeChanged;
    public event EventHandler<PlayerDiscoveryEventArgs>? DiscoveryCompleted;
    public event EventHandler<string>? ErrorOccurred;

    public async Task DiscoverPlayersAsync()
    {
        try
        {
            var endpoints = new List<Uri>();
            // The endpoint stream is bridged to a task: completion resolves it, and a stream error
            // faults it so the outer catch reports failure.
            var tcs = new TaskCompletionSource<bool>();
            
            BluEnvironment.ResolveEndpoints(timeout: TimeSpan.FromSeconds(5))
                .Subscribe(
                    onNext: uri => endpoints.Add(uri),
                    onError: ex => tcs.SetException(ex),
                    onCompleted: () => tcs.SetResult(true)
                );
            
            await tcs.Task;
            
            // Players is cleared only after discovery completes, so a failed discovery leaves the
            // previous list in place.
            Players.Clear();
            foreach (var endpoint in endpoints)
            {
                // Players are connected one at a time; one that cannot be reached is left out and
                // the rest are still connected.
                try
                {
                    var player = await BluPlayer.Connect(
                        endpoint,
                        System.Threading.Thread.CurrentThread.CurrentUICulture
                    );
                    Players.Add(player);
                }
                catch (Exception)
                {
                }
            }
            
            // Success is reported even when no player could be connected, so consumers must handle
            // an empty Players list.
            DiscoveryCompleted?.Invoke(this, new PlayerDiscoveryEventArgs(true));
        }
        catch (Exception ex)
        {
            DiscoveryCompleted?.Invoke(this, new PlayerDiscoveryEventArgs(false, ex.Message));
        }
    }

    public bool SelectPlayer(string playerName)
    {
        // Names are compared exactly. With duplicate names the first in discovery order wins, and
        // an unknown name leaves the selection unchanged.
        var player = Players.FirstOrDefault(p => p.Name == playerName);
        if (player != null)
        {
            SelectPlayer(player);
            return true;
        }
        return false;
    }

    public void SelectPlayer(BluPlayer player)
    {
        // The old subscription is disposed before the new player is stored. A null player ends
        // with no subscription, the same as ClearSelection.
        StopVolumeMonitoring();
        SelectedPlayer = player;
        
        if (player != null)
        {
            StartVolumeMonitoring(player);
        }
    }

    public async Task<Volume?> GetCurrentVolumeAsync()
    {
        if (SelectedPlayer == null)
            return null;

        try
        {
            return await SelectedPlayer.GetVolume();
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, $"Failed to get volume: {ex.Message}");
            return null;
        }
    }

    public async Task IncreaseVolumeAsync()
    {
        if (SelectedPlayer == null)
            return;

        try
        {
            await SelectedPlayer.AdjustVolumeDb(VolumeStepDb);
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, $"Failed to increase volume: {ex.Message}");
        }
    }

    public async Task DecreaseVolumeAsync()
    {
        if (SelectedPlayer == null)
            return;

        try
        {
            // Decreasing negates the same step, so each call lowers the volume by 0.5 dB.
            await SelectedPlayer.AdjustVolumeDb(-VolumeStepDb);
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, $"Failed to decrease volume: {ex.Message}");
        }
    }

    public void ClearSelection()
    {
        StopVolumeMonitoring();
        SelectedPlayer = null;
    }

    private void StartVolumeMonitoring(BluPlayer player)
    {
        StopVolumeMonitoring();
        
        try
        {
            // Each notification is forwarded with its percentage and decibel values. A stream
            // error is reported through ErrorOccurred and ends that subscription.
            _volumeChangesSubscription = player.VolumeChanges.Subscribe(
                volume =>
                {
                    VolumeChanged?.Invoke(this, new VolumeChangedEventArgs(
                        volume.Percentage,
                        volume.Decibel));
                },
                ex =>
                {
                    ErrorOccurred?.Invoke(this, $"Error monitoring volume changes: {ex.Message}");
                }
            );
        }
        catch (Exception)
        {
        }
    }

    private void StopVolumeMonitoring()
    {
        _volumeChangesSubscription?.Dispose();
        _volumeChangesSubscription = null;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Only the volume subscription is released here, and repeated calls are ignored.
        StopVolumeMonitoring();
        _disposed = true;
    }
}
