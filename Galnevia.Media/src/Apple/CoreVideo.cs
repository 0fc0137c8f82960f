/*
 * Declares the CoreVideo calls used to hold and inspect CVPixelBuffers: retain and release, the
 * backing IOSurface, size and pixel format, and locking to reach each plane's address, stride and
 * size. A caller holds a retain, locks the buffer, reads plane addresses and strides, and unlocks
 * with the same flags. A plane address is only good until that unlock, and a row r of a plane
 * starts at its base address plus r times its stride. LockReadOnly is the flag for a lock that
 * only reads. FourCharacters turns a pixel format code into readable text.
 */
using System.Runtime.InteropServices;

namespace Galnevia.Media.Apple;

/// <summary>
/// The slice of CoreVideo the platform work talks to: retaining a pixel buffer, the
/// surface it is backed by, its size and format, and locked access to its planes.
/// </summary>
internal static partial class CoreVideo
{
    /// <summary>Retains a CVPixelBuffer.</summary>
    [LibraryImport(Library)]
    public static partial nint CVPixelBufferRetain(nint buffer);

    /// <summary>
    /// Releases a CVPixelBuffer.
    /// </summary>
    [LibraryImport(Library)]
    public static partial void CVPixelBufferRelease(nint buffer);

    /// <summary>
    /// The buffer's backing IOSurface. Owned by the buffer: valid while the
    /// CVPixelBuffer is retained.
    /// </summary>
    [LibraryImport(Library)]
    public static partial nint CVPixelBufferGetIOSurface(nint buffer);

    /// <summary>A CVPixelBuffer's pixel format.</summary>
    [LibraryImport(Library)]
    public static partial uint CVPixelBufferGetPixelFormatType(nint buffer);

    /// <summary>
    /// Width and height of the whole buffer; the plane calls give each plane's own size.
    /// </summary>
    [LibraryImport(Library)]
    public static partial nuint CVPixelBufferGetWidth(nint buffer);

    [LibraryImport(Library)]
    public static partial nuint CVPixelBufferGetHeight(nint buffer);

    /// <summary>Planes in the buffer — two for NV12 (luma, then chroma).</summary>
    [LibraryImport(Library)]
    public static partial nuint CVPixelBufferGetPlaneCount(nint buffer);

    /// <summary>Locks the buffer's memory for CPU access; zero on success.</summary>
    [LibraryImport(Library)]
    public static partial int CVPixelBufferLockBaseAddress(nint buffer, ulong lockFlags);

    /// <summary>Unlocks the buffer's memory, with the flags it was locked with.</summary>
    [LibraryImport(Library)]
    public static partial int CVPixelBufferUnlockBaseAddress(nint buffer, ulong unlockFlags);

    /// <summary>
    /// Base address of one plane, valid only between lock and unlock.
    /// </summary>
    [LibraryImport(Library)]
    public static partial nint CVPixelBufferGetBaseAddressOfPlane(nint buffer, nuint plane);

    /// <summary>Row stride of one locked plane — rows are aligned, not tight.</summary>
    [LibraryImport(Library)]
    public static partial nuint CVPixelBufferGetBytesPerRowOfPlane(nint buffer, nuint plane);

    /// <summary>Width of one plane.</summary>
    [LibraryImport(Library)]
    public static partial nuint CVPixelBufferGetWidthOfPlane(nint buffer, nuint plane);

    /// <summary>Height of one plane.</summary>
    [LibraryImport(Library)]
    public static partial nuint CVPixelBufferGetHeightOfPlane(nint buffer, nuint plane);

    /// <summary>
    /// A four-character code as its four printable ASCII characters (unprintable
    /// bytes drop to '?').
    /// </summary>
    public static string FourCharacters(uint code)
    {
        // Bytes are taken most significant first, so 0x41424344 reads "ABCD", while a byte such as
        // 0x01 shows as '?'.
        Span<char> text = stackalloc char[4];

        for (int i = 0; i < 4; i++)
        {
            char c = (char)((code >> (8 * (3 - i))) & 0xFF);

            text[i] = c >= ' ' && c <= '~' ? c : '?';
        }

        return new string(text);
    }

    /// <summary>
    /// kCVPixelFormatType_420YpCbCr8BiPlanarVideoRange — NV12 in video range.
    /// </summary>
    public const uint Nv12VideoRange = 0x3432_3076;

    /// <summary>
    /// One delegate instance over CVPixelBufferRelease, created once when the class is first used.
    /// </summary>
    public static readonly Action<nint> Release = CVPixelBufferRelease;

    /// <summary>kCVPixelFormatType_420YpCbCr8BiPlanarFullRange — the same NV12 shape with the full 0–255 value range.</summary>
    public const uint Nv12FullRange = 0x3432_3066;

    /// <summary>kCVPixelBufferLock_ReadOnly.</summary>
    public const ulong LockReadOnly = 1;

    private const string Library = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";
}
