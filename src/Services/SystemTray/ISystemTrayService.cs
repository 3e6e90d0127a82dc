using System;
using System.Windows;

namespace BluOSWindowsTools.Services.SystemTray;

/// <summary>
/// WinAPI constants for window management
/// </summary>
internal static class WindowsConstants
{
    // Window Show Commands
    public const int SW_HIDE = 0;
    /// <summary>
    /// SW_SHOW activates the window and shows it at its current size and position.
    /// </summary>
    public const int SW_SHOW = 5;
    /// <summary>
    /// SW_RESTORE also un-minimizes or un-maximizes the window back to its normal size, so it suits
    /// bringing a tray-hidden window back to view. These values are WinAPI show commands and must
    /// match what ShowWindow expects.
    /// </summary>
    public const int SW_RESTORE = 9;
    
    // Window Messages
    public const uint WM_CLOSE = 0x0010;
}

/// <summary>
/// Service interface for managing Windows system tray functionality
/// </summary>
public interface ISystemTrayService : IDisposable
{
    /// <summary>
    /// Initializes the system tray service with window handle for hotkey management
    /// </summary>
    /// <param name="window">The main application window</param>
    /// <param name="windowHandle">The window handle for hotkey management</param>
    void Initialize(Window window, nint windowHandle);

    /// <summary>
    /// Event fired when the application should close completely
    /// </summary>
    event EventHandler? ExitRequested;
    
    /// <summary>
    /// Event fired when the settings window should be opened
    /// </summary>
    event EventHandler? SettingsRequested;
}
