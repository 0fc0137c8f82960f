namespace Galnevia.Audio.Capture;

/// <summary>
/// One packet that <see cref="AudioSender"/> is handing to the transport, and what the peer has
/// to know to decode it.
/// </summary>
/// <param name="Sequence">The position of the packet in the stream.</param>
/// <param name="Discontinuity">
/// The peer must not run redundancy recovery on this packet: there is nothing to recover from,
/// and inventing it would glue sound together over a loss that was not ordered.
/// </param>
/// <param name="Length">The encoded payload in bytes, 1 to 1100.</param>
public readonly record struct SentPacket(uint Sequence, bool Discontinuity, int Length);
