/*
 * Puts an icon in the notification area with a context menu and turns closing the window into
 * hiding it. Initialize must run first with the window and its native handle, because the icon,
 * the message hook and the ShowWindow calls all depend on them. A WM_CLOSE is marked handled and
 * the window hidden unless IsClosing is set. RequestExit sets that flag before raising
 * ExitRequested. Left click and "Show Window" bring the window back, while "Settings" and "Exit"
 * only raise events for listeners.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using BluOSWindowsTools.Utilities;
using H.NotifyIcon;

namespace BluOSWindowsTools.Services.SystemTray;

internal class SystemTrayService : ISystemTrayService, IDisposable
{
    private const uint WM_CLOSE = 0x0010;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    
    private bool _isDisposed;
    private WindowMessageHandler? _messageHandler;
    private TaskbarIcon? _trayIcon;
    private Window? _window;
    /// <summary>
    /// Native handle passed to the Win32 ShowWindow calls and to the message hook.
    /// </summary>
    private IntPtr _windowHandle;
    
    public bool IsClosing { get; set; }
    
    public event EventHandler? ExitRequested;
    public event EventHandler? SettingsRequested;
    
    public void Initialize(Window window, IntPtr windowHandle)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));
        _windowHandle = windowHandle;
        
        SetupTrayIcon();
        SetupWindowMessageHandler();
    }
    
    public void Dispose()
    {
        // Repeat calls do nothing.
        if (_isDisposed)
        {
            return;
        }
        
        _trayIcon?.Dispose();
        _trayIcon = null;
        _messageHandler = null;

        _isDisposed = true;
    }
    
    public event EventHandler? ShowWindowRequested;

    private void SetupTrayIcon()
    {
        // Any failure building the icon is swallowed. The message hook below is still installed,
        // so closing still hides the window.
        try
        {
            // Create tray icon
            _trayIcon = new TaskbarIcon
            {
                ToolTipText = "BluOS Windows Tools - Click to show/hide"
            };
            _trayIcon.TrayLeftMouseDown += (s, e) => ShowWindowMethod();
            
            // Create context menu
            var contextMenu = new ContextMenu();
            
            var showItem = new MenuItem { Header = "Show Window" };
            showItem.Click += (s, e) => ShowWindowMethod();
            
            var settingsItem = new MenuItem { Header = "Settings" };
            settingsItem.Click += (s, e) => RequestSettings();
            
            var exitItem = new MenuItem { Header = "Exit" };
            exitItem.Click += (s, e) => RequestExit();
            
            contextMenu.Items.Add(showItem);
            contextMenu.Items.Add(settingsItem);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(exitItem);
            
            _trayIcon.ContextMenu = contextMenu;
            _trayIcon.ForceCreate(enablesEfficiencyMode: false);
        }
        catch (Exception)
        {
        }
    }

    private void SetupWindowMessageHandler()
    {
        _messageHandler = new WindowMessageHandler(_windowHandle);
        _messageHandler.WindowMessage += OnWindowMessage;
    }

    private void OnWindowMessage(object? sender, WindowMessageEventArgs e)
    {
        // While IsClosing is false, closing only hides the window, and the app keeps running in
        // the tray.
        if (e.MessageId == WM_CLOSE && !IsClosing)
        {
            e.Handled = true;
            HideWindow();
        }
    }

    public void ShowWindowMethod()
    {
        // ShowWindow is called twice with two different commands, then WPF activation brings the
        // window to the front.
        ShowWindow(_windowHandle, 9);
        ShowWindow(_windowHandle, 5);
        _window?.Activate();
        ShowWindowRequested?.Invoke(this, EventArgs.Empty);
    }
    
    public void HideWindow()
    {
        ShowWindow(_windowHandle, 0);
    }
    
    private void RequestSettings()
    {
        SettingsRequested?.Invoke(this, EventArgs.Empty);
    }
    
    public void RequestExit()
    {
        // Set before the event, so the WM_CLOSE that follows is let through by OnWindowMessage.
        IsClosing = true;
        ExitRequested?.Invoke(this, EventArgs.Empty);
    }
}
