namespace Galnevia.Audio.Playout;

/// <summary>
/// What <see cref="AudioPlayoutBuffer.Push"/> did with a packet, so the peer can count losses,
/// lates and resets without re-deriving them from the stream.
/// </summary>
public enum PushResult
{
    /// <summary>The packet is queued for decoding.</summary>
    Queued,

    /// <summary>Already queued or already decoded; the caller's slice is untouched.</summary>
    Duplicate,

    /// <summary>Behind the last frame that reached output; it cannot be played any more.</summary>
    Late,

    /// <summary>The peer reset its sequence, which is how an encoder announces a new session.</summary>
    Resynchronized,

    /// <summary>Not a packet of this stream: the wrong size, or too far ahead to buffer.</summary>
    Rejected,

    /// <summary>Further ahead than the newest packets, so the session was restarted at it.</summary>
    Outlier
}
