/*
 * Event data carrying a success flag and an optional error message, both fixed at construction.
 */
using Blu4Net;

namespace BluOSWindowsTools.Services.PlayerOrchestration;

public class PlayerDiscoveryEventArgs(bool success, string? errorMessage = null) : EventArgs()
{
    public bool Success { get; } = success;
    public string? ErrorMessage { get; } = errorMessage;
}
