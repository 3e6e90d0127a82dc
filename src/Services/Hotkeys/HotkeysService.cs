/*
 * Registers global keyboard shortcuts against a window handle through the Windows API and turns
 * the hotkey messages that window receives into player actions. Initialize must run first: it
 * stores the handle, subscribes to that window's messages through WindowMessageHandler, and then
 * registers nine key combinations. Each combination has its own numeric id. Four ids map to volume
 * up, four to volume down and one to the Spotify like toggle. OnWindowMessage maps a pressed id
 * back to its action and awaits the matching call. Dispose unregisters the same ids and detaches
 * the handler, and it does so only once.
 */
using System.Runtime.InteropServices;
using BluOSWindowsTools.Services.PlayerOrchestration;
using BluOSWindowsTools.Services.Spotify;
using BluOSWindowsTools.Utilities;

namespace BluOSWindowsTools.Services.Hotkeys;

/// <summary>
/// Implementation of IHotkeysService using Windows API P/Invoke
/// </summary>
public class HotkeysService : IHotkeysService
{
    /// <summary>
    /// Windows posts this message to the registering window when a registered hotkey is pressed,
    /// and its WParam carries the id that was passed to RegisterHotKey.
    /// </summary>
    private const uint WM_HOTKEY = 0x0312;

    /// <summary>
    /// The modifier flags are bit values combined with OR, so MOD_CONTROL | MOD_ALT | MOD_SHIFT
    /// gives 0x0007.
    /// </summary>
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;

    /// <summary>
    /// The keypad plus and minus keys are separate from the main-keyboard ones, so each volume
    /// shortcut is registered for both keys.
    /// </summary>
    private const uint VK_ADD = 0x6B;
    private const uint VK_SUBTRACT = 0x6D;
    private const uint VK_OEM_PLUS = 0xBB;
    private const uint VK_OEM_MINUS = 0xBD;
    private const uint VK_L = 0x4C;

    /// <summary>
    /// Ids must be unique per window. Each main-keyboard variant uses its keypad counterpart's id
    /// plus 10, so 1 pairs with 11 and 4 pairs with 14.
    /// </summary>
    private const int HOTKEY_VOLUME_UP_CTRL = 1;
    private const int HOTKEY_VOLUME_UP_CTRL_OEM = 11;
    private const int HOTKEY_VOLUME_DOWN_CTRL = 2;
    private const int HOTKEY_VOLUME_DOWN_CTRL_OEM = 12;
    private const int HOTKEY_VOLUME_UP_CTRL_ALT_SHIFT = 3;
    private const int HOTKEY_VOLUME_UP_CTRL_ALT_SHIFT_OEM = 13;
    private const int HOTKEY_VOLUME_DOWN_CTRL_ALT_SHIFT = 4;
    private const int HOTKEY_VOLUME_DOWN_CTRL_ALT_SHIFT_OEM = 14;
    private const int HOTKEY_SPOTIFY_LIKE = 5;

    private bool _disposed;
    /// <summary>
    /// Holds the handle the hotkeys are bound to, and UnregisterHotkeys must pass this same value
    /// to release them.
    /// </summary>
    private nint _hwnd;
    private WindowMessageHandler? _messageHandler;

    private readonly IPlayerOrchestrationService _playerOrchestrationService;
    private readonly ISpotifyService _spotifyService;

    public HotkeysService(IPlayerOrchestrationService playerOrchestrationService, ISpotifyService spotifyService)
    {
        _playerOrchestrationService = playerOrchestrationService;
        _spotifyService = spotifyService;
    }

    /// <summary>
    /// The handle is stored first because both following calls read _hwnd.
    /// </summary>
    public void Initialize(nint hwnd)
    {
        _hwnd = hwnd;
        SetupMessageHandler();
        RegisterHotkeys();
    }

    /// <summary>
    /// RegisterHotKey returns false rather than throwing when a combination can't be taken, so a
    /// combination held elsewhere does not stop the later registrations.
    /// </summary>
    public void RegisterHotkeys()
    {
        try
        {
            // Ctrl+Plus/Minus on the numeric keypad and on the main keyboard
            RegisterHotKey(_hwnd, HOTKEY_VOLUME_UP_CTRL, MOD_CONTROL, VK_ADD);    // Ctrl+Numpad Plus
            RegisterHotKey(_hwnd, HOTKEY_VOLUME_UP_CTRL_OEM, MOD_CONTROL, VK_OEM_PLUS); // Ctrl+Plus
            RegisterHotKey(_hwnd, HOTKEY_VOLUME_DOWN_CTRL, MOD_CONTROL, VK_SUBTRACT);   // Ctrl+Numpad Minus
            RegisterHotKey(_hwnd, HOTKEY_VOLUME_DOWN_CTRL_OEM, MOD_CONTROL, VK_OEM_MINUS); // Ctrl+Minus
            
            // Ctrl+Alt+Shift+Plus/Minus as alternative modifier combinations
            RegisterHotKey(_hwnd, HOTKEY_VOLUME_UP_CTRL_ALT_SHIFT, MOD_CONTROL | MOD_ALT | MOD_SHIFT, VK_ADD);    // Ctrl+Alt+Shift+Numpad Plus
            RegisterHotKey(_hwnd, HOTKEY_VOLUME_UP_CTRL_ALT_SHIFT_OEM, MOD_CONTROL | MOD_ALT | MOD_SHIFT, VK_OEM_PLUS); // Ctrl+Alt+Shift+Plus
            RegisterHotKey(_hwnd, HOTKEY_VOLUME_DOWN_CTRL_ALT_SHIFT, MOD_CONTROL | MOD_ALT | MOD_SHIFT, VK_SUBTRACT);  // Ctrl+Alt+Shift+Numpad Minus
            RegisterHotKey(_hwnd, HOTKEY_VOLUME_DOWN_CTRL_ALT_SHIFT_OEM, MOD_CONTROL | MOD_ALT | MOD_SHIFT, VK_OEM_MINUS); // Ctrl+Alt+Shift+Minus
            
            // Spotify Like Toggle: Ctrl+Alt+Shift+L
            RegisterHotKey(_hwnd, HOTKEY_SPOTIFY_LIKE, MOD_CONTROL | MOD_ALT | MOD_SHIFT, VK_L);    // Ctrl+Alt+Shift+L
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Releases exactly the nine ids registered above on the same handle.
    /// </summary>
    public void UnregisterHotkeys()
    {
        try
        {
            UnregisterHotKey(_hwnd, HOTKEY_VOLUME_UP_CTRL);
            UnregisterHotKey(_hwnd, HOTKEY_VOLUME_UP_CTRL_OEM);
            UnregisterHotKey(_hwnd, HOTKEY_VOLUME_DOWN_CTRL);
            UnregisterHotKey(_hwnd, HOTKEY_VOLUME_DOWN_CTRL_OEM);
            UnregisterHotKey(_hwnd, HOTKEY_VOLUME_UP_CTRL_ALT_SHIFT);
            UnregisterHotKey(_hwnd, HOTKEY_VOLUME_UP_CTRL_ALT_SHIFT_OEM);
            UnregisterHotKey(_hwnd, HOTKEY_VOLUME_DOWN_CTRL_ALT_SHIFT);
            UnregisterHotKey(_hwnd, HOTKEY_VOLUME_DOWN_CTRL_ALT_SHIFT_OEM);
            UnregisterHotKey(_hwnd, HOTKEY_SPOTIFY_LIKE);
        }
        catch (Exception)
        {
            // Ignore errors during cleanup
        }
    }

    public void Dispose()
    {
        // This guard makes a second Dispose call do nothing.
        if (_disposed)
            return;

        UnregisterHotkeys();
        
        if (_messageHandler != null)
        {
            // Detaching the handler means OnWindowMessage is no longer called once the hotkeys are
            // gone.
            _messageHandler.WindowMessage -= OnWindowMessage;
            _messageHandler = null;
        }
        
        _disposed = true;
    }

    private void SetupMessageHandler()
    {
        _messageHandler = new WindowMessageHandler(_hwnd);
        _messageHandler.WindowMessage += OnWindowMessage;
    }

    /// <summary>
    /// The method is async void because it is an event handler, so the message source never waits
    /// for the action to finish.
    /// </summary>
    private async void OnWindowMessage(object? sender, WindowMessageEventArgs e)
    {
        if (e.MessageId != WM_HOTKEY)
            return;

        // For WM_HOTKEY, WParam is the registration id. For example, Ctrl plus the main-keyboard
        // plus key yields 11, which maps to VolumeUp.
        int hotkeyId = (int)e.WParam;
        HotkeyAction? action = hotkeyId switch
        {
            HOTKEY_VOLUME_UP_CTRL or HOTKEY_VOLUME_UP_CTRL_OEM
                or HOTKEY_VOLUME_UP_CTRL_ALT_SHIFT or HOTKEY_VOLUME_UP_CTRL_ALT_SHIFT_OEM => HotkeyAction.VolumeUp,
            HOTKEY_VOLUME_DOWN_CTRL or HOTKEY_VOLUME_DOWN_CTRL_OEM
                or HOTKEY_VOLUME_DOWN_CTRL_ALT_SHIFT or HOTKEY_VOLUME_DOWN_CTRL_ALT_SHIFT_OEM => HotkeyAction.VolumeDown,
            HOTKEY_SPOTIFY_LIKE => HotkeyAction.SpotifyLike,
            _ => null
        };
        // An unknown id yields a null action, and the message is left with Handled unset.
        System.Diagnostics.Debug.WriteLine($"Hotkey triggered: ID={hotkeyId}, Action={action}");

        if (action.HasValue)
        {
            // Marked as handled before the first await, while the window procedure still reads it.
            e.Handled = true;

            // Execute the hotkey action
            switch (action.Value)
            {
                // Volume failures are caught inside PlayerOrchestrationService and reported
                // through its ErrorOccurred event rather than thrown here.
                case HotkeyAction.VolumeUp:
                    await _playerOrchestrationService.IncreaseVolumeAsync();
                    break;
                case HotkeyAction.VolumeDown:
                    await _playerOrchestrationService.DecreaseVolumeAsync();
                    break;
                case HotkeyAction.SpotifyLike:
                    await _spotifyService.LikeCurrentSongAsync();
                    break;
            }
        }
    }


    // Import Windows API functions for hotkey registration
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

}

/// <summary>
/// Event arguments for hotkey triggered events
/// </summary>
public class HotkeyTriggeredEventArgs : EventArgs
{
    public HotkeyTriggeredEventArgs(HotkeyAction action)
    {
        Action = action;
    }

    public HotkeyAction Action { get; }
}
