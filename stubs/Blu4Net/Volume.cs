// Replacement for the Blu4Net library (not served by any registry here): a player's volume.
namespace Blu4Net;

public class Volume(int percentage, double decibel)
{
    /// <summary>
    /// The level from 0 to 100.
    /// </summary>
    public int Percentage { get; } = percentage;

    /// <summary>
    /// The level in decibels.
    /// </summary>
    public double Decibel { get; } = decibel;
}
