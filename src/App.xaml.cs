/*
 * Hosts the WPF application: builds the dependency-injection container on construction, then on
 * startup shows a splash window while player discovery begins and the tray, hotkey and Spotify
 * services are resolved. The main window is created during startup but only shown once the splash
 * raises its completion event. At that point the splash is torn down, a Spotify session restore is
 * started, and a background update check may offer the user a download link.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using BluOSWindowsTools.Infrastructure;
using BluOSWindowsTools.Services.Hotkeys;
using BluOSWindowsTools.Services.PlayerOrchestration;
using BluOSWindowsTools.Services.Spotify;
using BluOSWindowsTools.Services.SystemTray;
using BluOSWindowsTools.Services.VersionManagement;

namespace BluOSWindowsTools
{
    public partial class App : Application
    {
        private MainWindow? _mainWindow;
        private SplashWindow? _splashWindow;

        public App()
        {
            // The provider is built in the constructor, so Services is available before OnStartup
            // runs and for the whole life of the app.
            Services = ServicesConfigurator.ConfigureServices();
        }

        public IServiceProvider Services { get; }

        public static MainWindow? MainWindowInstance { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            _splashWindow = Services.GetRequiredService<SplashWindow>();
            _splashWindow.SplashCompleted += OnSplashCompleted;
            _splashWindow.Show();

            var playerOrchestrationService = Services.GetRequiredService<IPlayerOrchestrationService>();
            // Discovery is started but not awaited, so it runs while the splash animates; its
            // completion is reported through the service's DiscoveryCompleted event.
            playerOrchestrationService.DiscoverPlayersAsync();

            // These calls are made only for the effect of constructing the services now; the
            // returned instances are not kept here.
            Services.GetRequiredService<ISpotifyService>();
            Services.GetRequiredService<IHotkeysService>();
            Services.GetRequiredService<ISystemTrayService>();

            _mainWindow = Services.GetRequiredService<MainWindow>();
        }

        private void OnSplashCompleted(object? sender, EventArgs e)
        {
            // MainWindowInstance stays null until the splash finishes, even though the window
            // already exists.
            MainWindowInstance = _mainWindow;
            _mainWindow?.Show();

            if (_splashWindow != null)
            {
                _splashWindow.SplashCompleted -= OnSplashCompleted;
                _splashWindow.Close();
                _splashWindow = null;
            }

            var spotifyService = Services.GetRequiredService<ISpotifyService>();
            // Neither the session restore nor the update check is awaited, so the handler returns
            // immediately and both continue on their own.
            spotifyService.TryRestoreSessionAsync();

            CheckForUpdatesOnStartupAsync();
        }

        private async Task CheckForUpdatesOnStartupAsync()
        {
            try
            {
                var versionService = Services.GetRequiredService<IVersionManagementService>();
                var result = await versionService.CheckForUpdatesAsync();

                // A prompt appears only when the check succeeded, reports an update and carries
                // release details.
                if (result.IsSuccess && result.IsUpdateAvailable && result.LatestRelease != null)
                {
                    var displayVersion = versionService.GetDisplayVersion(result.LatestRelease.Version);

                    var response = MessageBox.Show(
                        $"A new version ({displayVersion}) is available.\n\nWould you like to download it now?",
                        "Update Available",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    if (response == MessageBoxResult.Yes && !string.IsNullOrEmpty(result.LatestRelease.DownloadUrl))
                    {
                        // UseShellExecute hands the URL to the shell, which opens it with the
                        // default handler instead of treating it as an executable.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(result.LatestRelease.DownloadUrl)
                        {
                            UseShellExecute = true
                        });
                    }
                }
            }
            catch
            {
            }
        }

        public static void ExitApplication()
        {
            Current.Shutdown();
        }
    }
}
