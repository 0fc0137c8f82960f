/*
 * Labels each frame the playout buffer outputs with its origin, so callers can tell real audio
 * from silence, repaired audio and invented audio.
 */
namespace Galnevia.Audio.Playout;

/// <summary>
/// Where a frame produced by <see cref="AudioPlayoutBuffer.Read"/> came from.
/// </summary>
public enum PlayoutFrameKind
{
    /// <summary>No source had audio for the slot and there was nothing to repair it from.</summary>
    Silence,

    /// <summary>The peer's encoder produced it.</summary>
    Decoded,

    /// <summary>Rebuilt from the redundancy carried by the packet that followed the loss.</summary>
    Recovered,

    /// <summary>The codec's loss model invented it.</summary>
    Concealed,

    Inserted
}
