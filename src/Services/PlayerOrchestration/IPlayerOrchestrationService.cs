using System;
using System.Threading.Tasks;
using Blu4Net;
using System.Collections.ObjectModel;

namespace BluOSWindowsTools.Services.PlayerOrchestration;

/// <summary>
/// Service interface for managing Bluesound player orchestration and discovery
/// </summary>
public interface IPlayerOrchestrationService : IDisposable
{
    /// <summary>
    /// Gets all discovered Bluesound players
    /// </summary>
    ObservableCollection<BluPlayer> Players { get; }

    /// <summary>
    /// Gets the currently selected player
    /// </summary>
    BluPlayer? SelectedPlayer { get; }

    /// <summary>
    /// Event raised when volume changes on the selected player
    /// </summary>
    event EventHandler<VolumeChangedEventArgs> VolumeChanged;

    /// <summary>
    /// Event raised when discovery is completed
    /// </summary>
    event EventHandler<PlayerDiscoveryEventArgs> DiscoveryCompleted;

    /// <summary>
    /// Event raised when an error occurs
    /// </summary>
    event EventHandler<string> ErrorOccurred;

    /// <summary>
    /// Starts discovery of Bluesound players on the network
    /// </summary>
    Task DiscoverPlayersAsync();

    /// <summary>
    /// Selects a player by name
    /// </summary>
    /// <param name="playerName">The name of the player to select</param>
    /// <returns>True if the player was found and selected, false otherwise</returns>
    bool SelectPlayer(string playerName);

    /// <summary>
    /// Selects a specific player instance
    /// </summary>
    /// <param name="player">The player to select</param>
    void SelectPlayer(BluPlayer? player);

    /// <summary>
    /// Gets the current volume of the selected player
    /// </summary>
    /// <returns>Current volume or null if no player selected</returns>
    Task<Volume?> GetCurrentVolumeAsync();

    /// <summary>
    /// Increases the volume of the selected player
    /// </summary>
    Task IncreaseVolumeAsync();

    /// <summary>
    /// Decreases the volume of the selected player
    /// </summary>
    Task DecreaseVolumeAsync();

    /// <summary>
    /// Clears the selected player
    /// </summary>
    void ClearSelection();
}
