/*
 * Word of this machine's network addresses changing, so a signed-in shell can look again at once
 * instead of waiting for its next round. SystemNetworkWatch passes on the system's event.
 */
namespace Galnevia.Client.Shell;

/// <summary>Tells of every change to this machine's network addresses.</summary>
internal interface INetworkWatch
{
    /// <summary>Raised, on any thread, when an address changed.</summary>
    event Action? Changed;
}
