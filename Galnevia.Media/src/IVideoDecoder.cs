/*
 * The contract for any video decoder: Decode turns one access unit with its capture time into a
 * frame, and the properties report counts and identity.
 */
namespace Galnevia.Media;

/// <summary>A video decoder: access units in, frames out.</summary>
public interface IVideoDecoder : IDisposable
{
    VideoFrame? Decode(ReadOnlySpan<byte> accessUnit, long captureTimestampMicros);

    void Reset();

    long FailedAccessUnits { get; }

    long FramesDecoded { get; }

    string Description { get; }

    bool IsHardware { get; }
}
