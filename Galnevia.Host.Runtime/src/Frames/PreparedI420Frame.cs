/*
 * Carries one frame ready for encoding, either as I420 planes or as a BGRA frame, and whether it
 * differs from the frame before it; each constructor fills only one of the two payloads.
 */
using Galnevia.Media;

namespace Galnevia.Host.Runtime.Frames;

public readonly struct PreparedI420Frame
{
    private readonly I420VideoFrame? _i420;

    public PreparedI420Frame(I420VideoFrame i420, bool changed)
    {
        _i420 = i420;
        Changed = changed;
    }

    public PreparedI420Frame(VideoFrame bgra, bool changed)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        Bgra = bgra;
        Changed = changed;
    }

    /// <summary>
    /// Null when the frame was built from BGRA; on a default instance both payloads are null and
    /// Changed is false.
    /// </summary>
    public I420VideoFrame? I420 => _i420;

    public VideoFrame? Bgra { get; }

    /// <summary>
    /// True when the screen's hash differs from the frame's predecessor, false when it is the
    /// unchanged screen re-captured (src/db/14).
    /// </summary>
    public bool Changed { get; }
}
