/*
 * Stand-in for the Vortice.MediaFoundation package: IMFSample and the buffers that carry its bytes
 * (IMFMediaBuffer, and IMF2DBuffer/IMF2DBuffer2 for a picture laid out in rows). The memory is
 * pinned managed memory, so a lock hands out a stable pointer; locks are counted, and unlocking a
 * buffer that is not locked fails with HRESULT_FROM_WIN32(ERROR_WAS_UNLOCKED) as Windows does.
 * Only a buffer that knows its row pitch offers the two-dimensional interfaces.
 */
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// One picture a stream produced, in one buffer.
/// </summary>
public class IMFSample : ComObject
{
    private readonly IMFMediaBuffer _buffer;

    internal IMFSample(IMFMediaBuffer buffer)
    {
        _buffer = buffer;
    }

    /// <summary>
    /// The sample's bytes in one buffer: a sample of one buffer is already contiguous, so it is that
    /// buffer.
    /// </summary>
    public IMFMediaBuffer ConvertToContiguousBuffer() => _buffer;
}

/// <summary>
/// A block of memory holding media data.
/// </summary>
public class IMFMediaBuffer : ComObject
{
    /// <summary><c>HRESULT_FROM_WIN32(ERROR_WAS_UNLOCKED)</c>.</summary>
    private static readonly Result WasUnlocked = new(unchecked((int)0x800702CB));

    private readonly byte[] _memory;
    private int _locks;

    internal IMFMediaBuffer(int maxLength, int currentLength, int pitch)
    {
        _memory = GC.AllocateArray<byte>(maxLength, pinned: true);
        CurrentLength = currentLength;
        Pitch = pitch;
    }

    /// <summary>How many bytes of the memory hold data.</summary>
    internal int CurrentLength { get; }

    /// <summary>The distance between rows of a picture, or 0 when the data is not one.</summary>
    internal int Pitch { get; }

    /// <summary>
    /// Locks the memory for reading and writing.
    /// </summary>
    public void Lock(out nint buffer, out int maxLength, out int currentLength)
    {
        Interlocked.Increment(ref _locks);
        buffer = Marshal.UnsafeAddrOfPinnedArrayElement(_memory, 0);
        maxLength = _memory.Length;
        currentLength = CurrentLength;
    }

    /// <summary>
    /// Undoes one <see cref="Lock"/>.
    /// </summary>
    /// <exception cref="SharpGenException">The buffer is not locked.</exception>
    public void Unlock() => ReleaseLock();

    /// <summary>
    /// A buffer with a row pitch is a picture and is offered as <see cref="IMF2DBuffer2"/>.
    /// </summary>
    public override T QueryInterfaceOrNull<T>() =>
        Pitch != 0 && (typeof(T) == typeof(IMF2DBuffer2) || typeof(T) == typeof(IMF2DBuffer))
            ? (T)(ComObject)new IMF2DBuffer2(this)
            : (this as T)!;

    internal void ReleaseLock()
    {
        if (Interlocked.Decrement(ref _locks) < 0)
        {
            Interlocked.Increment(ref _locks);
            throw MediaFoundationResults.Failure(WasUnlocked, "The buffer is not locked.");
        }
    }
}

/// <summary>
/// A media buffer seen as rows of a picture.
/// </summary>
public class IMF2DBuffer : ComObject
{
    private protected readonly IMFMediaBuffer Memory;

    internal IMF2DBuffer(IMFMediaBuffer memory)
    {
        Memory = memory;
    }

    /// <summary>
    /// Undoes one lock of the picture.
    /// </summary>
    /// <exception cref="SharpGenException">The buffer is not locked.</exception>
    public void Unlock2D() => Memory.ReleaseLock();

    /// <inheritdoc cref="IMFAttributes.QueryInterfaceOrNull{T}"/>
    public override T QueryInterfaceOrNull<T>() => (this as T)!;
}

/// <summary>
/// A two-dimensional buffer that also tells where its memory begins and ends.
/// </summary>
public class IMF2DBuffer2 : IMF2DBuffer
{
    internal IMF2DBuffer2(IMFMediaBuffer memory)
        : base(memory)
    {
    }

    /// <summary>
    /// Locks the picture: its first row, the pitch between rows, and the memory the rows lie in.
    /// The rows are stored top-down, so the first row is at the start of the memory.
    /// </summary>
    public void Lock2DSize(Buffer2DLockFlags lockFlags, out nint scanline0, out int pitch, out nint bufferStart, out int bufferLength)
    {
        Memory.Lock(out bufferStart, out bufferLength, out _);
        scanline0 = bufferStart;
        pitch = Memory.Pitch;
    }
}
