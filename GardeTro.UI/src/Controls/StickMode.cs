namespace GardeTro.UI.Controls;

/// <summary>
/// Transmitter stick mode: which stick carries throttle, yaw, pitch and roll.
/// </summary>
public enum StickMode
{
    Mode1,
    Mode2,
    Mode3,
    Mode4
}
