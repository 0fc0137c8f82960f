/*
 * One-byte codes for the slowest stage of a frame, split by whether the work ran on the processor
 * or the card.
 */
namespace Galnevia.Protocol.Session;

/// <summary>The stage of a frame that took the host longest.</summary>
public enum SlowStage : byte
{
    Unknown = 0,
    CaptureOnProcessor = 1,
    CaptureOnCard = 2,
    PreparationOnProcessor = 3,
    EncodingOnProcessor = 4,
    EncodingOnCard = 5
}
