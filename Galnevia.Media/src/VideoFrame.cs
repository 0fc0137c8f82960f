/*
 * Holds 32-bit pictures in one of two forms: bytes in pinned buffers whose pixel area starts on a
 * 64-byte boundary, or a reference to a texture. The buffers are recycled through a bounded pool.
 * A VideoFrame holds exactly one FrameStorage or one TextureHolder. Dispose detaches it atomically
 * and either hands the storage back to the VideoFramePool set as its Owner or releases the texture
 * reference. VideoFramePool.Rent reuses an idle buffer of the same byte count or allocates one the
 * pool owns, while Create and Borrow make ownerless storage that disposal simply drops. A texture
 * frame is shared by adding a reference first and then building a new frame over the same holder.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace Galnevia.Media;

/// <summary>
/// A picture a codec reads from or writes to, in packed 32-bit pixels.
///
/// A frame is either in host memory (Pixels) or a texture on the device the codec runs on (Texture).
///
/// Create a frame with VideoFrame.Create (or Borrow for pixels that stay caller-owned, or rent one from a
/// VideoFramePool) and dispose it when done. A texture frame can be shared with Retain or WithVisibleSize; each
/// reference is disposed on its own and the texture is released with the last one.
/// </summary>
public sealed class VideoFrame : IDisposable
{
    /// <summary>Bytes in one packed pixel.</summary>
    public const int BytesPerPixel = 4;

    /// <summary>Largest picture dimension, in pixels.</summary>
    internal const int MaxDimension = 16384;

    /// <summary>
    /// DefaultStride pads rows to a multiple of this many bytes, which is 16 pixels, and Borrow
    /// requires its stride to be a multiple of it.
    /// </summary>
    private const int Alignment = 64;

    /// <summary>
    /// FrameStorage.Allocate aligns the start of the pixel area to this many bytes and adds this
    /// much slack to every buffer it allocates to make room for that.
    /// </summary>
    internal const int AlignmentBytes = 64;

    /// <summary>
    /// This is null for texture frames and after Dispose. Dispose swaps it to null with
    /// Interlocked, so only one call returns the storage.
    /// </summary>
    private FrameStorage? _storage;

    private TextureHolder? _texture;

    /// <summary>
    /// Set once at construction. After Dispose nulls both fields, the frame still knows which kind
    /// it was and which error to raise.
    /// </summary>
    private readonly bool _isTexture;

    internal VideoFrame(FrameStorage storage, int width, int height, int stride, long captureTimestampMicros)
    {
        _storage = storage;
        Width = width;
        Height = height;
        Stride = stride;
        CaptureTimestampMicros = captureTimestampMicros;
    }

    /// <summary>
    /// Takes over the reference the caller already holds on the holder and adds none itself; adding
    /// references is done in Share.
    /// </summary>
    internal VideoFrame(TextureHolder texture, int width, int height, long captureTimestampMicros)
    {
        _texture = texture;
        _isTexture = true;
        Width = width;
        Height = height;
        CaptureTimestampMicros = captureTimestampMicros;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>Bytes between the starts of a 32-bit row: Width * 4, or more if the storage is padded.</summary>
    public int Stride { get; }

    /// <summary>True when the picture is a texture on the encoding device, without host-memory pixels (Texture).</summary>
    public bool IsTexture => _isTexture;

    /// <summary>The texture holding the picture. Throws when the picture is in host memory instead (IsTexture).</summary>
    public VideoTexture Texture
    {
        get
        {
            // The kind is checked before disposal, so asking a memory frame for its texture throws
            // InvalidOperationException even after Dispose.
            if (!_isTexture)
                throw new InvalidOperationException("The picture is in memory and has no texture.");
            // Read with Volatile because Dispose may clear the field from another thread.
            var texture = Volatile.Read(in _texture) ?? throw new ObjectDisposedException(nameof(VideoFrame));
            return texture.Description;
        }
    }

    /// <summary>
    /// Another reference to the same texture, which the caller disposes when done with it like the frame it came from;
    /// the texture is released only when the last reference is disposed.
    /// </summary>
    public VideoFrame Retain() => Share(Width, Height);

    /// <summary>
    /// As Retain, but of a picture smaller than the texture; the pixels outside lie beyond what the consumer reads.
    /// </summary>
    public VideoFrame WithVisibleSize(int width, int height)
    {
        // Only shrinking is allowed. For a 1920x1088 texture, 1920x1080 passes, while 1920x1090 or
        // a width of 0 throws.
        if (width <= 0 || width > Width)
            throw new ArgumentOutOfRangeException(nameof(width), width, $"The visible width must be 1..{Width}.");
        if (height <= 0 || height > Height)
            throw new ArgumentOutOfRangeException(nameof(height), height, $"The visible height must be 1..{Height}.");
        return Share(width, height);
    }

    /// <summary>The AVFrame underneath a texture picture.</summary>
    internal unsafe AVFrame* TextureFrame =>
        (Volatile.Read(in _texture) ?? throw new ObjectDisposedException(nameof(VideoFrame))).Frame;

    private VideoFrame Share(int width, int height)
    {
        if (!_isTexture)
            throw new InvalidOperationException("The picture is in memory: copy its pixels, there is no texture to share.");
        var holder = Volatile.Read(in _texture);
        if (holder is null)
            throw new ObjectDisposedException(nameof(VideoFrame));
        // When TryAddReference reports failure, no new frame is made and the call is treated as
        // use after disposal.
        if (!holder.TryAddReference())
            throw new ObjectDisposedException(nameof(VideoFrame));
        // The new frame gets a copy of the current timestamp, so later changes to either frame's
        // CaptureTimestampMicros do not reach the other.
        return new VideoFrame(holder, width, height, CaptureTimestampMicros);
    }

    /// <summary>
    /// Microseconds at which the picture was captured, carried along with the frame. Zero when nothing measured it.
    /// </summary>
    public long CaptureTimestampMicros { get; set; }

    /// <summary>What changed against the buffer's previous contents, when the caller knows it; null otherwise.</summary>
    public ChangedBands? Bands { get; private init; }

    /// <summary>True once Dispose has run.</summary>
    public bool IsDisposed => _isTexture ? Volatile.Read(in _texture) is null : Volatile.Read(in _storage) is null;

    /// <summary>The frame's pixels, Height rows of Stride bytes.</summary>
    public Span<byte> Pixels
    {
        get
        {
            // Storage throws for texture frames and for disposed frames, so these accessors never
            // hand out a buffer the frame no longer holds.
            var storage = Storage;
            // The span starts at the aligned Offset and covers whole rows, padding included. A
            // 1920-wide frame at stride 7680 over 1080 rows gives 8,294,400 bytes. The slack
            // before Offset is left out.
            return storage.Buffer.AsSpan(storage.Offset, Stride * Height);
        }
    }

    /// <summary>
    /// The frame's pixels as Memory, for use across awaits. It borrows from the frame's storage, so it must not be used
    /// after the frame is disposed.
    /// </summary>
    public Memory<byte> PixelMemory
    {
        get
        {
            // The Memory keeps the array alive, but after Dispose the pool may rent the same
            // buffer to another frame.
            var storage = Storage;
            return storage.Buffer.AsMemory(storage.Offset, Stride * Height);
        }
    }

    /// <summary>The pixels of row y (0 is the top).</summary>
    public Span<byte> GetRow(int y)
    {
        // The unsigned cast makes a negative y fail the same single comparison as a y at or past
        // Height.
        if ((uint)y >= (uint)Height)
            throw new ArgumentOutOfRangeException(nameof(y));
        var storage = Storage;
        // Only Width * 4 bytes are returned; the padding up to Stride is left out.
        return storage.Buffer.AsSpan(storage.Offset + y * Stride, Width * 4);
    }

    /// <summary>The stride Rent and Create use: width rounded up to 16 pixels, giving 64-byte aligned rows.</summary>
    public static int DefaultStride(int width)
    {
        if (width <= 0 || width > MaxDimension)
            throw new ArgumentOutOfRangeException(nameof(width), width, $"Width must be 1..{MaxDimension}.");
        // Rounds up to whole 16-pixel groups of 64 bytes each. Width 1000 gives 1015 / 16 = 63
        // groups, which is 4032 bytes; width 1920 gives exactly 7680.
        return (width + 15) / 16 * Alignment;
    }

    /// <summary>A picture with its own storage — the storage is zeroed, padding included.</summary>
    public static VideoFrame Create(int width, int height, long captureTimestampMicros = 0) =>
        Create(width, height, DefaultStride(width), captureTimestampMicros);

    /// <summary>
    /// A picture with its own, zeroed storage at the given stride, where the rows may end in padding.
    /// </summary>
    public static VideoFrame Create(int width, int height, int stride, long captureTimestampMicros)
    {
        Validate(width, height);
        // Unlike Borrow, this stride need not be a multiple of 64, so only the first row is sure
        // to start on a 64-byte boundary.
        if (stride < width * 4)
            throw new ArgumentOutOfRangeException(nameof(stride), "Stride is smaller than one row of pixels.");
        // checked turns an overflowing stride * height into an OverflowException. The null owner
        // means Dispose drops the storage instead of pooling it.
        var storage = FrameStorage.Allocate(checked(stride * height), null);
        return new VideoFrame(storage, width, height, stride, captureTimestampMicros);
    }

    /// <summary>
    /// A picture over pixels the caller keeps — bands, when the caller knows them, describe what changed against this
    /// same buffer's previous contents and are checked against its height. The picture references the pixels without
    /// copying or returning them.
    /// </summary>
    public static VideoFrame Borrow(byte[] pixels, int width, int height, int stride, long captureTimestampMicros,
        ChangedBands? bands = null)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        Validate(width, height);
        if (stride < width * 4 || stride % Alignment != 0)
            throw new ArgumentException($"Stride must fit one row of pixels and be a multiple of {Alignment}.", nameof(stride));
        // The product is taken in long so that a large stride and height cannot wrap. Extra bytes
        // past stride * height are allowed and ignored.
        if (pixels.LongLength < (long)stride * height)
            throw new ArgumentException("Not enough pixels for the frame.", nameof(pixels));
        if (bands is not null && bands.Height != height)
            throw new ArgumentException("The bands are of another height.", nameof(bands));
        return new VideoFrame(FrameStorage.Borrow(pixels), width, height, stride, captureTimestampMicros) { Bands = bands };
    }

    /// <summary>Returns the storage to its pool and invalidates the frame; unpooled storage is simply dropped, and a
    /// texture frame releases its reference to the texture.</summary>
    public void Dispose()
    {
        // Exchange makes Dispose idempotent. A second or concurrent call sees null and does
        // nothing, so the storage is returned and the texture released at most once.
        var storage = Interlocked.Exchange(ref _storage, null);
        storage?.Owner?.Return(storage);
        Interlocked.Exchange(ref _texture, null)?.Release();
    }

    /// <summary>A picture over a texture on the encoding device; the frame holds the given reference to it.</summary>
    internal static VideoFrame FromTexture(TextureHolder texture, int width, int height, long captureTimestampMicros)
    {
        Validate(width, height);
        return new VideoFrame(texture, width, height, captureTimestampMicros);
    }

    internal static void Validate(int width, int height)
    {
        if (width <= 0 || width > MaxDimension)
            throw new ArgumentOutOfRangeException(nameof(width), width, $"Width must be 1..{MaxDimension}.");
        if (height <= 0 || height > MaxDimension)
            throw new ArgumentOutOfRangeException(nameof(height), height, $"Height must be 1..{MaxDimension}.");
    }

    /// <summary>
    /// Checks the kind first and disposal second, in the same order as Texture, so a wrong-kind
    /// access throws InvalidOperationException even after Dispose.
    /// </summary>
    private FrameStorage Storage => _isTexture
        ? throw new InvalidOperationException("The picture is a texture" +
            " on the graphics card and has no pixels in memory (see IsTexture).")
        : Volatile.Read(in _storage) ?? throw new ObjectDisposedException(nameof(VideoFrame));
}

/// <summary>The picture's byte buffer: either pixels it owns, allocated pinned and aligned, and returned to their pool
/// if they have one; or pixels borrowed from the caller, which are never returned.</summary>
internal sealed class FrameStorage
{
    private FrameStorage(byte[] buffer, int offset, VideoFramePool? owner)
    {
        Buffer = buffer;
        Offset = offset;
        Owner = owner;
    }

    public byte[] Buffer { get; }

    /// <summary>
    /// The number of bytes from the start of the array to the first pixel: 0 to 63 for allocated
    /// storage, and always 0 for borrowed pixels.
    /// </summary>
    public int Offset { get; }

    public VideoFramePool? Owner { get; }

    /// <summary>Fresh pinned storage whose pixels start on a 64-byte boundary: the buffer is padded enough to hold the
    /// alignment and offset past its start by the slack it took to align.</summary>
    public static unsafe FrameStorage Allocate(int length, VideoFramePool? owner, bool zeroed = true)
    {
        // The buffer is pinned so the address measured below stays valid. The pooled path skips
        // zeroing because callers of Rent overwrite every byte.
        var buffer = zeroed ? GC.AllocateArray<byte>(length + VideoFrame.AlignmentBytes, pinned: true) :
            GC.AllocateUninitializedArray<byte>(length + VideoFrame.AlignmentBytes, pinned: true);
        nuint address = (nuint)Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(buffer));
        // This is the distance to the next 64-byte boundary, or 0 when the address is already
        // aligned. An address at 40 mod 64 gives (64 - 40) & 63 = 24, and one at 0 gives 64 & 63 =
        // 0.
        var offset = (int)((VideoFrame.AlignmentBytes - (nint)(address & (VideoFrame.AlignmentBytes - 1))) & (VideoFrame.AlignmentBytes - 1));
        return new FrameStorage(buffer, offset, owner);
    }

    /// <summary>Storage over pixels the caller owns and keeps — ownerless, so disposing the frame never returns them.</summary>
    internal static FrameStorage Borrow(byte[] pixels) => new(pixels, 0, owner: null);

    /// <summary>
    /// The length passed to Allocate. The pool matches buffers by this value, and only storage the
    /// pool allocated itself ever reaches its idle list.
    /// </summary>
    public int PixelBytes => Buffer.Length - VideoFrame.AlignmentBytes;
}

/// <summary>
/// Rents picture storage to sources that render frames, and keeps returned storage for reuse.
///
/// What it keeps is bounded by a count of retained buffers, and what it hands out optionally by the pixels in one
/// picture.
/// </summary>
public sealed class VideoFramePool
{
    /// <summary>
    /// A value of 0 keeps nothing, so every Rent allocates and every returned buffer is dropped.
    /// </summary>
    private readonly int _maxRetained;
    private readonly long _maxPixels;
    private readonly object _gate = new();
    private readonly List<FrameStorage> _idle = [];

    public VideoFramePool(int maxRetained = 8, long maxPixels = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxRetained);
        ArgumentOutOfRangeException.ThrowIfNegative(maxPixels);
        _maxRetained = maxRetained;
        _maxPixels = maxPixels;
    }

    /// <summary>The most pixels in one picture this pool hands out, 0 for no limit.</summary>
    public long MaxPixels => _maxPixels;

    /// <summary>Pictures currently held for reuse.</summary>
    public int RetainedCount
    {
        get
        {
            lock (_gate) return _idle.Count;
        }
    }

    /// <summary>
    /// A picture to render a complete 32-bit rendition into: a retained buffer of the right size is reused as it is,
    /// otherwise a new one is allocated; in neither case are the pixels cleared, so every byte must be rendered into.
    /// </summary>
    public VideoFrame Rent(int width, int height, long captureTimestampMicros = 0)
    {
        VideoFrame.Validate(width, height);
        // The product is taken in long so it cannot overflow. With a limit of 2,073,600
        // (1920x1080), a 2560x1440 picture is refused. The exception names width whichever
        // dimension is too large.
        if (_maxPixels > 0 && (long)width * height > _maxPixels)
            throw new ArgumentOutOfRangeException(nameof(width), width,
                $"A picture of {width}x{height} is more than the {_maxPixels} pixels this pool hands out.");
        var stride = VideoFrame.DefaultStride(width);
        var pixelBytes = checked(stride * height);
        FrameStorage? storage = null;
        // Searches from the most recently returned buffer and matches by byte count, not by shape.
        // For example, 1920x1080 and 3840x540 both need 8,294,400 bytes, so they can share
        // buffers. Removing entries near the end keeps RemoveAt cheap.
        lock (_gate)
            for (var i = _idle.Count - 1; i >= 0; i--)
                if (_idle[i].PixelBytes == pixelBytes) { storage = _idle[i]; _idle.RemoveAt(i); break; }
        // A new buffer is allocated outside the lock and owned by this pool, so the frame's
        // Dispose brings it back here. Its contents are whatever the allocator left in it.
        storage ??= FrameStorage.Allocate(pixelBytes, this, zeroed: false);
        return new VideoFrame(storage, width, height, stride, captureTimestampMicros);
    }

    /// <summary>Empties the pool, releasing every retained buffer; the next Rent allocates fresh ones.</summary>
    public void Clear()
    {
        // Frames rented before Clear still return their storage on Dispose and can refill the
        // pool.
        lock (_gate) _idle.Clear();
    }

    internal void Return(FrameStorage storage)
    {
        lock (_gate)
        {
            // Once the cap is reached, a returned buffer is not kept and is left to the garbage
            // collector.
            if (_idle.Count < _maxRetained)
                _idle.Add(storage);
        }
    }

    /// <summary>A process-wide pool for rendering sources to share buffers through.</summary>
    public static VideoFramePool Shared { get; } = new();
}
