/*
 * Builds the app's dependency-injection container and returns it. Every concrete WPF Window
 * subclass in the running assembly is registered under its own type, and then each service
 * interface is mapped to its implementation.
 */
using System.Reflection;
using System.Windows;
using BluOSWindowsTools.Services.Hotkeys;
using BluOSWindowsTools.Services.PlayerOrchestration;
using BluOSWindowsTools.Services.Secrets;
using BluOSWindowsTools.Services.Spotify;
using BluOSWindowsTools.Services.SystemTray;
using BluOSWindowsTools.Services.VersionManagement;
using Microsoft.Extensions.DependencyInjection;

namespace BluOSWindowsTools.Infrastructure;

internal static class ServicesConfigurator
{
    public static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        AddWindows(services);

        // Add services
        services.AddSingleton<ISpotifyService, SpotifyService>();
        services.AddSingleton<IHotkeysService, HotkeysService>();
        services.AddSingleton<IPlayerOrchestrationService, PlayerOrchestrationService>();
        services.AddSingleton<ISystemTrayService, SystemTrayService>();
        // Transient registrations create a new instance on each resolve.
        services.AddTransient<ISecretService, SecretService>();
        services.AddTransient<IVersionManagementService, VersionManagementService>();

        // Build service provider
        return services.BuildServiceProvider();
    }

    private static void AddWindows(ServiceCollection services)
    {
        var windowTypes = Assembly
            .GetExecutingAssembly()
            .GetTypes()
            .Where(t => t.IsSubclassOf(typeof(Window)) && !t.IsAbstract)
            .ToArray();

        foreach (var windowType in windowTypes)
        {
            // A window is registered by its concrete type only, so it must be resolved by its
            // class, and each request builds a new window.
            services.AddTransient(windowType);
        }
    }
}
