/*
 * What the output mute keeps: the verdict of a measurement (whether a muted endpoint still gives
 * its sound to the loopback), the outcome of one pass, and the journal record of a mute applied.
 */
namespace Galnevia.Host.Platform.Audio;

/// <summary>What the measurement found out about muting an endpoint.</summary>
public enum MuteVerdict
{
    /// <summary>The measurement could not tell.</summary>
    Inconclusive,

    /// <summary>The tone was still heard in the loopback while the endpoint was muted: muting it
    /// silences the PC and leaves the capture whole.</summary>
    LoopbackKept,

    /// <summary>The tone was gone from the loopback while the endpoint was muted: muting it would
    /// silence the capture too.</summary>
    LoopbackSilenced,
}

/// <summary>What one pass of the output mute did.</summary>
public enum OutputMuteOutcome
{
    /// <summary>The endpoint is muted, and the capture keeps its sound.</summary>
    Applied,

    /// <summary>The mute was not taken, because it would silence the capture or could not be judged.</summary>
    Untaken,

    /// <summary>The endpoint offers no mute.</summary>
    Unsupported,

    /// <summary>Muting, measuring or journaling failed.</summary>
    Failed,
}

/// <summary>A mute applied to an endpoint, kept until it is taken back.</summary>
/// <param name="EndpointId">The endpoint muted.</param>
/// <param name="Name">Its name when it was muted.</param>
/// <param name="MutedAt">When it was muted.</param>
/// <param name="ProcessId">The process that muted it.</param>
public sealed record MutedEndpointRecord(string EndpointId, string Name, DateTimeOffset MutedAt, int ProcessId);
