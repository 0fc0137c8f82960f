/*
 * One-byte stall causes; Over, 0, is the default.
 */
namespace Galnevia.Protocol.Session;

/// <summary>Why a stream has stalled.</summary>
public enum StreamStallCause : byte
{
    Over = 0,

    NoAnswer = 1,

    InputBlind = 2,

    CaptureLost = 3,
}
