/*
 * Conditions reported for a stream, from Unavailable and WarmingUp through flow states to named
 * places such as Loss, Decoder and Output.
 */
namespace Galnevia.Client.Core.Diagnostics;

public enum StreamCondition
{
    Unavailable,
    WarmingUp,
    Paused,
    Switching,
    Still,
    Flowing,
    Recovering,
    Recovered,
    Source,
    Burst,
    Loss,
    RoundTrip,
    NoReply,
    Silent,
    Delivery,
    Assembling,
    WaitingForKeyframe,
    Queue,
    Decoder,
    Handoff,
    Output,
}
