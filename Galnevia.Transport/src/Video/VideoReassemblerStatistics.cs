/*
 * Holds an immutable snapshot of reassembly counters that compares equal by value.
 */
namespace Galnevia.Transport.Video;

/// <summary>
/// The last five counters default to zero, so a caller can construct it with seven arguments.
/// </summary>
public readonly record struct VideoReassemblerStatistics(
    long ChunksAccepted,
    long DuplicateChunks,
    long LateChunks,
    long MalformedChunks,
    long RejectedChunks,
    long FramesDelivered,
    long FramesDropped,
    long ChunksExpected = 0,
    long ChunksLost = 0,
    long ParityChunks = 0,
    long FramesRepaired = 0,
    long FramesDamaged = 0);
