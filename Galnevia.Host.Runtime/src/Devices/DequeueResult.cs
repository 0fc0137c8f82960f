/*
 * Labels how a wait for a queued item ended: an item, a timeout or completion.
 */
namespace Galnevia.Host.Runtime.Devices;

/// <summary>What came out of waiting for an item, including being told to stop waiting.</summary>
internal enum DequeueResult
{
    Item,
    Timeout,
    Completed,
}
