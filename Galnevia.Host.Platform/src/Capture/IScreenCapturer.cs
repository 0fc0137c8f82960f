/*
 * Defines the frame records that capturers return and the contracts a screen capturer follows,
 * with default members for counters and status that a capturer can override.
 */
namespace Galnevia.Host.Platform.Capture;
public readonly record struct CapturedFrame(byte[] Data, int Width, int Height, int Stride, long TimestampMicros)
{
    /// <summary>
    /// Lent means Data is still the capturer's buffer and later acquires may reuse it, so a caller
    /// that keeps the image must copy it.
    /// </summary>
    public bool Lent { get; init; }
    public Galnevia.Media.ChangedBands? Bands { get; init; }
}
public readonly record struct CapturedI420Frame(
    byte[] Data,
    int Width,
    int Height,
    int YStride,
    int ChromaStride,
    long TimestampMicros);
public interface IScreenCapturer : IDisposable
{
    string Kind { get; }
    int Width { get; }
    int Height { get; }
    int Recreations { get; }
    bool DrawPointer { get; set; }
    bool TryTakePointerShape(out PointerShape? shape);
    bool TryAcquireFrame(int timeoutMs, out CapturedFrame frame);
    /// <summary>
    /// These defaults give capturers with no waits, updates or losses zero counters, and Condition
    /// falls back to Kind.
    /// </summary>
    TimeSpan WaitTime => TimeSpan.Zero;
    string Condition => Kind;
    long Updates => 0;
    int Losses => 0;
}
public interface ITextureScreenCapturer : IScreenCapturer
{
    nint Device { get; }
    bool TryAcquireTexture(int timeoutMs, nint texture, int subresource, out long timestampMicros);
    bool TryRepeatTexture(nint texture, int subresource);
    /// <summary>
    /// By default scaling succeeds only when the requested size already equals the capture size.
    /// </summary>
    bool TryScaleTextures(int width, int height) => width == Width && height == Height;
}
public sealed record PointerShape(int Kind, int Width, int Height, int HotX, int HotY, int Pitch, byte[] Pixels);
