/*
 * Lists the states a redirected device can be in while it is taken over and held; Recorded is the
 * default 0.
 */
namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// Where a redirected device is in being taken over and held.
/// </summary>
public enum DeviceState
{
    /// <summary>Known and not taken over.</summary>
    Recorded,
    Queued,
    Creating,
    Ready,
    Removed,
}
