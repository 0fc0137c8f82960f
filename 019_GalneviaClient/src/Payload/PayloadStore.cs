/*
 * What the drivers and programs this executable carries hold, as the client's windows ask: the
 * setup window tells what a preparation changes, and a microphone cable is only among the changes
 * when this build carries one.
 */
using Galnevia.Payload;

namespace Galnevia.Client.Payload;

/// <summary>The payloads embedded in this build.</summary>
internal static class PayloadStore
{
    /// <summary>Whether this build carries the driver of a microphone cable.</summary>
    public static bool CarriesCable => EmbeddedPayloads.Has("cable");
}
