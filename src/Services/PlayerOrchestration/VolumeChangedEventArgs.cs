namespace BluOSWindowsTools.Services.PlayerOrchestration;

/// <summary>
/// Event args for volume change events
/// </summary>
public class VolumeChangedEventArgs : EventArgs
{
    /// <summary>
    /// Both values come straight from the player's volume report: the percentage and the level in
    /// decibels.
    /// </summary>
    public VolumeChangedEventArgs(int percentage, double decibel)
    {
        Percentage = percentage;
        Decibel = decibel;
    }

    public int Percentage { get; }
    public double Decibel { get; }
}
