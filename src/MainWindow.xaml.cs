/*
 * Runs the main window, tying the player, Spotify, hotkey, tray and version services to the
 * on-screen controls. Construction wires service and settings-pane events. Loading, which happens
 * once a native handle exists, starts the hotkeys and tray and shows a spinner. Discovery
 * completion then reads the saved amplifier name from a key=value text file and shows one of three
 * mutually exclusive states: configuration required, amplifier not found, or connected with its
 * volume. Service events can arrive off the UI thread, so their handlers marshal onto the
 * Dispatcher. Closing unsubscribes every handler and disposes the services.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Blu4Net;
using BluOSWindowsTools.Controls;
using BluOSWindowsTools.Services.Hotkeys;
using BluOSWindowsTools.Services.PlayerOrchestration;
using BluOSWindowsTools.Services.Spotify;
using BluOSWindowsTools.Services.SystemTray;
using BluOSWindowsTools.Services.VersionManagement;
using BluOSWindowsTools.Utilities;

namespace BluOSWindowsTools
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The key for the saved amplifier line in the settings file, for example
        /// "SelectedAmplifierName=Living Room".
        /// </summary>
        internal const string SelectedAmplifierKey = "SelectedAmplifierName";
        private readonly IHotkeysService _hotkeyService;
        private readonly IPlayerOrchestrationService _playerOrchestrationService;
        private readonly ISpotifyService _spotifyService;
        private readonly ISystemTrayService _systemTrayService;
        private readonly IVersionManagementService _versionManagementService;
        private IntPtr _hwnd;
        /// <summary>
        /// The URL of the album art currently shown, compared against each new track so an
        /// unchanged image is not downloaded again.
        /// </summary>
        private string? _LoadedAlbumArtUrl;
        /// <summary>
        /// Created on the first volume change and reused afterwards; it is closed when the window
        /// closes.
        /// </summary>
        private VolumeOverlayWindow? _volumeOverlay;

        public MainWindow(
            ISpotifyService spotifyService,
            IHotkeysService hotkeyService,
            IPlayerOrchestrationService playerOrchestrationService,
            ISystemTrayService systemTrayService,
            IVersionManagementService versionManagementService)
        {
            _spotifyService = spotifyService;
            _hotkeyService = hotkeyService;
            _playerOrchestrationService = playerOrchestrationService;
            _systemTrayService = systemTrayService;
            _versionManagementService = versionManagementService;

            InitializeComponent();
            Loaded += OnWindowLoaded;
            Closing += OnWindowClosing;

            _playerOrchestrationService.VolumeChanged += OnVolumeChanged;
            _playerOrchestrationService.DiscoveryCompleted += OnDiscoveryCompleted;
            _playerOrchestrationService.ErrorOccurred += OnPlayerError;

            SettingsPaneControl.BackRequested += OnSettingsPaneBackRequested;
            SettingsPaneControl.AmplifierSelectionChanged += OnAmplifierSelectionChanged;
            SettingsPaneControl.SpotifyConnectionChanged += OnSpotifyConnectionChanged;

            _spotifyService.AuthenticationChanged += OnSpotifyAuthChanged;
            _spotifyService.CurrentTrackChanged += OnCurrentTrackChanged;
        }

        [LibraryImport("dwmapi.dll")]
        private static partial int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // The native handle only exists once the window has loaded, which is why hotkey and
            // tray setup happen here and not in the constructor.
            _hwnd = new WindowInteropHelper(this).Handle;

            EnableDarkTitleBar(_hwnd);

            Title = Title + " (" + _versionManagementService.GetDisplayVersion() + ")";

            _hotkeyService.Initialize(_hwnd);

            _systemTrayService.Initialize(this, _hwnd);
            _systemTrayService.ExitRequested += OnExitRequested;
            _systemTrayService.SettingsRequested += OnSettingsRequested;

            LoadingRing.IsIndeterminate = true;
            // The loading card stays visible until OnDiscoveryCompleted hides it.
            LoadingCard.Visibility = Visibility.Visible;

            UpdateSpotifyUI();
        }

        private static void EnableDarkTitleBar(IntPtr hwnd)
        {
            // No attribute is set when there is no native handle yet.
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            var attrValue = 1;
            DwmSetWindowAttribute(hwnd, 20, ref attrValue, sizeof(int));
        }

        private void OnExitRequested(object? sender, EventArgs e)
        {
            // Closing the window also runs OnWindowClosing, which shuts down the remaining
            // services.
            _systemTrayService.Dispose();
            Close();
        }

        private void OnSettingsRequested(object? sender, EventArgs e)
        {
            Dispatcher.Invoke(() => ShowSettingsPane());
        }

        private static string? GetSavedAmplifierName()
        {
            try
            {
                var settingsPath = GetSettingsFilePath();
                if (!File.Exists(settingsPath))
                {
                    return null;
                }

                var lines = File.ReadAllLines(settingsPath);
                foreach (var line in lines)
                {
                    // Splitting at the first '=' only keeps any later '=' as part of the value, so
                    // "SelectedAmplifierName=A=B" yields "A=B". The first matching line wins.
                    var parts = line.Split('=', 2);
                    if (parts.Length == 2 && parts[0] == SelectedAmplifierKey)
                    {
                        return parts[1];
                    }
                }
            }
            catch
            {
            }

            // A missing file, an unreadable file or an absent key all return null, which the
            // caller treats as "not configured".
            return null;
        }

        internal static string GetSettingsFilePath()
        {
            // Resolves to a BluOSWindowsTools folder under the user's local application data, for
            // example ...\AppData\Local\BluOSWindowsTools\settings.txt.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BluOSWindowsTools",
                "settings.txt");
        }

        /// <summary>
        /// Hides the status and volume panels and disables the volume buttons, so no volume command
        /// can be sent without a selected amplifier.
        /// </summary>
        private void ShowConfigurationRequired()
        {
            ConfigurationInfoBar.Visibility = Visibility.Visible;
            AmplifierNotFoundInfoBar.Visibility = Visibility.Collapsed;
            AmplifierStatusPanel.Visibility = Visibility.Collapsed;
            VolumePanel.Visibility = Visibility.Collapsed;
            VolumeUpButton.IsEnabled = false;
            VolumeDownButton.IsEnabled = false;
        }

        private void ShowAmplifierNotFound()
        {
            AmplifierNotFoundInfoBar.Visibility = Visibility.Visible;
            ConfigurationInfoBar.Visibility = Visibility.Collapsed;
            AmplifierStatusPanel.Visibility = Visibility.Collapsed;
            VolumePanel.Visibility = Visibility.Collapsed;
            VolumeUpButton.IsEnabled = false;
            VolumeDownButton.IsEnabled = false;
        }

        private async Task ShowConnectedAmplifier()
        {
            var amplifier = _playerOrchestrationService.SelectedPlayer;
            // Returns without changing anything when no player is selected, so the previous state
            // stays on screen.
            if (amplifier == null)
            {
                return;
            }

            ConfigurationInfoBar.Visibility = Visibility.Collapsed;
            AmplifierNotFoundInfoBar.Visibility = Visibility.Collapsed;
            AmplifierStatusPanel.Visibility = Visibility.Visible;
            AmplifierNameText.Text = amplifier.Name;
            VolumeUpButton.IsEnabled = true;
            VolumeDownButton.IsEnabled = true;

            var volume = await _playerOrchestrationService.GetCurrentVolumeAsync();
            // A null volume leaves the volume panel as it was and keeps the buttons enabled.
            if (volume != null)
            {
                VolumeTextBlock.Text = $"{volume.Percentage}% ({volume.Decibel} db)";
                VolumeProgressBar.Value = volume.Percentage;
                VolumePanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The handler may run off the UI thread, so each UI change is marshalled through the
        /// Dispatcher. A failed discovery shows its error but still continues to the
        /// saved-amplifier check.
        /// </summary>
        private async void OnDiscoveryCompleted(object? sender, PlayerDiscoveryEventArgs e)
        {
            if (!e.Success)
            {
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(
                        $"Failed to discover amplifiers: {e.ErrorMessage}",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                });
            }

            var savedAmplifierName = GetSavedAmplifierName();

            if (string.IsNullOrEmpty(savedAmplifierName))
            {
                Dispatcher.Invoke(ShowConfigurationRequired);
            }
            else
            {
                // SelectPlayer's result decides between the connected and not-found states; an
                // empty or missing saved name skips it and asks for configuration.
                var connected = _playerOrchestrationService.SelectPlayer(savedAmplifierName);
                if (connected)
                {
                    // InvokeAsync yields an operation whose Task wraps the inner Task from
                    // ShowConnectedAmplifier; Unwrap makes the await wait until the volume fetch
                    // finishes, so the loading card is hidden only after the volume is shown.
                    await Dispatcher.InvokeAsync(ShowConnectedAmplifier).Task.Unwrap();
                }
                else
                {
                    Dispatcher.Invoke(ShowAmplifierNotFound);
                }
            }

            // The spinner is cleared on every path, whether discovery succeeded or not.
            Dispatcher.Invoke(() =>
            {
                LoadingRing.IsIndeterminate = false;
                LoadingCard.Visibility = Visibility.Collapsed;
            });
        }

        private void OnVolumeChanged(object? sender, VolumeChangedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                VolumeTextBlock.Text = $"{e.Percentage}% ({e.Decibel} db)";
                VolumeProgressBar.Value = e.Percentage;
                // The overlay is created on demand here, on the UI thread inside the Dispatcher
                // call.
                EnsureVolumeOverlay();
                _volumeOverlay?.ShowVolume(e.Percentage, e.Decibel);
            });
        }

        private void EnsureVolumeOverlay()
        {
            if (_volumeOverlay == null)
            {
                _volumeOverlay = new VolumeOverlayWindow();
            }
        }

        private void OnPlayerError(object? sender, string errorMessage)
        {
            Dispatcher.Invoke(() =>
            {
                MessageBox.Show(
                    errorMessage,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            });
        }

        private async void VolumeUpButton_Click(object sender, RoutedEventArgs e)
        {
            await _playerOrchestrationService.IncreaseVolumeAsync();
        }

        private async void VolumeDownButton_Click(object sender, RoutedEventArgs e)
        {
            await _playerOrchestrationService.DecreaseVolumeAsync();
        }

        /// <summary>
        /// Handlers are removed before their services are disposed, so events raised during
        /// disposal do not reach this window. Closing is never cancelled, so closing the window
        /// shuts the services down.
        /// </summary>
        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            SettingsPaneControl.BackRequested -= OnSettingsPaneBackRequested;
            SettingsPaneControl.AmplifierSelectionChanged -= OnAmplifierSelectionChanged;
            SettingsPaneControl.SpotifyConnectionChanged -= OnSpotifyConnectionChanged;
            SettingsPaneControl.Cleanup();

            _playerOrchestrationService.VolumeChanged -= OnVolumeChanged;
            _playerOrchestrationService.DiscoveryCompleted -= OnDiscoveryCompleted;
            _playerOrchestrationService.ErrorOccurred -= OnPlayerError;

            _playerOrchestrationService.Dispose();

            _hotkeyService.Dispose();

            _systemTrayService.ExitRequested -= OnExitRequested;
            _systemTrayService.SettingsRequested -= OnSettingsRequested;
            _systemTrayService.Dispose();

            _volumeOverlay?.Close();

            _spotifyService.AuthenticationChanged -= OnSpotifyAuthChanged;
            _spotifyService.CurrentTrackChanged -= OnCurrentTrackChanged;
            _spotifyService.StopPolling();
        }

        private void OnSpotifyAuthChanged(object? sender, bool isAuthenticated)
        {
            Dispatcher.Invoke(() => UpdateSpotifyUI());
        }

        private void UpdateSpotifyUI()
        {
            // The now-playing panel is shown exactly when Spotify reports an authenticated
            // session.
            if (_spotifyService.IsAuthenticated)
            {
                NowPlayingPanel.Visibility = Visibility.Visible;
            }
            else
            {
                NowPlayingPanel.Visibility = Visibility.Collapsed;
            }
        }

        private async void LikeButton_Click(object sender, RoutedEventArgs e)
        {
            var (success, errorMessage) = await _spotifyService.LikeCurrentSongAsync();
            if (success)
            {
                // The icon changes only on success; a failure leaves the previous glyph.
                HeartIcon.Text = "\uEB52"; // Filled heart.
            }

            // An error box appears only when the failure carries a message.
            if (!success && !string.IsNullOrEmpty(errorMessage))
            {
                MessageBox.Show(this, errorMessage, "Error liking this song.", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnCurrentTrackChanged(object? sender, CurrentTrackInfo? track)
        {
            Dispatcher.Invoke(() =>
            {
                // A null track leaves the last track's details on screen.
                if (track is null)
                {
                    return;
                }

                TrackNameText.Text = track.TrackName;
                ArtistText.Text = track.Artists;
                HeartIcon.Text = track.IsLiked ? "\uEB52" : "\uEB51";

                // For example, two tracks from the same album share one URL, so the second keeps
                // the image already loaded; a new URL builds a fresh bitmap, and an empty URL
                // clears the image.
                if (!string.IsNullOrEmpty(track.AlbumArtUrl) && _LoadedAlbumArtUrl != track.AlbumArtUrl)
                {
                    AlbumArt.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(track.AlbumArtUrl));
                }
                else if (string.IsNullOrEmpty(track.AlbumArtUrl))
                {
                    AlbumArt.Source = null;
                }

                // Recorded on every non-null track, including an empty URL, so a later track with
                // art is always reloaded.
                _LoadedAlbumArtUrl = track.AlbumArtUrl;
            });
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowSettingsPane();
        }

        private void OnSettingsPaneBackRequested(object? sender, EventArgs e)
        {
            ShowMainPane();
        }

        private void ShowSettingsPane()
        {
            MainScrollViewer.Visibility = Visibility.Collapsed;
            SettingsPaneControl.Visibility = Visibility.Visible;
            SettingsButton.Visibility = Visibility.Collapsed;

            // The pane is initialized again every time it is shown, both from the button and from
            // the tray.
            SettingsPaneControl.Initialize(
                _playerOrchestrationService,
                _spotifyService,
                _versionManagementService);
        }

        private void ShowMainPane()
        {
            SettingsPaneControl.Visibility = Visibility.Collapsed;
            MainScrollViewer.Visibility = Visibility.Visible;
            SettingsButton.Visibility = Visibility.Visible;
        }

        private async void OnAmplifierSelectionChanged(object? sender, BluPlayer? player)
        {
            // A null player means the selection was cleared, so the configuration prompt is shown.
            if (player != null)
            {
                await ShowConnectedAmplifier();
            }
            else
            {
                ShowConfigurationRequired();
            }
        }

        private void OnSpotifyConnectionChanged(object? sender, bool isConnected)
        {
        }
    }
}
