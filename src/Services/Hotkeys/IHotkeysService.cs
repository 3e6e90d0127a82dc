using System;

namespace BluOSWindowsTools.Services.Hotkeys;

/// <summary>
/// Defines the available hotkey actions
/// </summary>
public enum HotkeyAction
{
    /// <summary>
    /// Each member names a configurable global hotkey action; the enum values are implicit, so
    /// reordering changes the underlying integers.
    /// </summary>
    VolumeUp,
    VolumeDown,
    SpotifyLike
}

/// <summary>
/// Service interface for managing global hotkeys
/// </summary>
public interface IHotkeysService : IDisposable
{
    /// <summary>
    /// Initializes the hotkeys service with window handle
    /// </summary>
    /// <param name="hwnd">Window handle to register hotkeys with</param>
    void Initialize(nint hwnd);

    /// <summary>
    /// Registers all configured hotkeys globally
    /// </summary>
    void RegisterHotkeys();

    /// <summary>
    /// Unregisters all hotkeys
    /// </summary>
    void UnregisterHotkeys();
}
