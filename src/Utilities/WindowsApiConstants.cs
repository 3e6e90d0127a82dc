namespace BluOSWindowsTools.Utilities;

/// <summary>
/// Windows API constants used across the application
/// </summary>
public sealed class WindowsApiConstants
{
    // Message IDs
    public const int WM_HOTKEY = 0x0312;
    
    // Hotkey IDs
    public const int HOTKEY_ID_VOLUME_UP = 1;
    /// <summary>
    /// Each hotkey needs its own ID because WM_HOTKEY reports the registered ID, which is how the
    /// handler tells the hotkeys apart.
    /// </summary>
    public const int HOTKEY_ID_VOLUME_DOWN = 2;
    public const int HOTKEY_ID_GLOBAL_VOLUME_UP = 3;
    public const int HOTKEY_ID_GLOBAL_VOLUME_DOWN = 4;
    public const int HOTKEY_ID_SPOTIFY_LIKE = 5;
    
    // Modifier keys
    public const uint MOD_CONTROL = 0x0002;
    /// <summary>
    /// Modifier flags are bits and can be OR-ed, so Ctrl+Alt is 0x0003.
    /// </summary>
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_SHIFT = 0x0004;
    
    // Virtual key codes
    public const uint VK_ADD = 0x6B;      // Numpad +
    /// <summary>
    /// Both the numpad key and the main-row key exist, so either plus or minus key can be bound.
    /// </summary>
    public const uint VK_OEM_PLUS = 0xBB; // =/+ 
    public const uint VK_SUBTRACT = 0x6D; // Numpad -
    public const uint VK_OEM_MINUS = 0xBD; // -/_
    public const uint VK_L = 0x4C;        // L
    
    // Window attribute constants
    public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
}
