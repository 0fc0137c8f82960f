/*
 * Carries a cursor image and decides whether a received one is self-consistent. SizesAgree holds
 * the single rule, using MinimumPitch for the narrowest row and the two size caps. IsWellFormed
 * applies that rule to an instance's own fields and buffer length. Arrow is one shared all-zero
 * instance, and SizesAgree accepts an Arrow only in that all-zero form. Equals and GetHashCode
 * both read the pixel bytes, so copies held in separate buffers compare and hash alike.
 */
using System;
using System.Collections.Generic;

namespace Galnevia.Protocol.Session;

/// <summary>
/// host → viewer: replace the locally drawn cursor image. Always carries a complete image.
/// Arrow is a legal shape, not the absence of one.
///
/// Colour pixels take four bytes each, in rows of exactly Pitch bytes. A mono mask instead
/// packs 8 pixels per byte and is doubled in height: the first half of the rows is the AND
/// mask and the second half the XOR mask.
/// </summary>
public sealed record PointerShapeMessage(
    PointerShapeKind Kind,
    ushort Width,
    ushort Height,
    ushort HotX,
    ushort HotY,
    ushort Pitch,
    ReadOnlyMemory<byte> Pixels) : SessionMessage(SessionMessageType.PointerShape)
{
    /// <summary>
    /// Bounds the width and the stated height. For a mono mask that height counts both halves, so
    /// its image is at most 128 rows.
    /// </summary>
    public const int MaxSide = 256;
    /// <summary>
    /// Caps the buffer more tightly than MaxSide alone: a 256 by 256 colour image needs at least
    /// 1024 × 256 = 262144 bytes and is rejected.
    /// </summary>
    public const int MaxPixelBytes = 49152;

    /// <summary>The empty (Arrow) shape, shared.</summary>
    public static PointerShapeMessage Arrow { get; } = new(PointerShapeKind.None,
        0, 0, 0, 0, 0, ReadOnlyMemory<byte>.Empty);

    /// <summary>The narrowest legal pitch for <paramref name="kind"/> at width <paramref name="width"/>.</summary>
    /// <remarks>
    /// A mono mask packs eight pixels per byte, so its rows are the width divided by eight,
    /// rounded up to whole bytes. Colour rows take four bytes per pixel.
    /// </remarks>
    public static int MinimumPitch(PointerShapeKind kind, int width)
        => kind == PointerShapeKind.Monochrome ? (width + 7) / 8 : width * 4;

    /// <summary>
    /// Whether the stated geometry accounts for the bytes actually present.
    ///
    /// The constructor enforces nothing, so a decoded shape should be checked with this
    /// before its fields are trusted.
    /// </summary>
    public bool IsWellFormed => SizesAgree(Kind, Width, Height, HotX, HotY, Pitch, Pixels.Length);

    /// <summary>Whether the geometry is self-consistent and its pixel buffer bounded.</summary>
    public static bool SizesAgree(PointerShapeKind kind, int width, int height,
        int hotX, int hotY, int pitch, int pixelBytes)
    {
        if (kind == PointerShapeKind.None)
        {
            // The empty shape is exactly that and nothing else.
            return width == 0 && height == 0 && hotX == 0 && hotY == 0 && pitch == 0 && pixelBytes == 0;
        }
        // Enum.IsDefined rejects kind values outside the named members. The pitch floor is checked
        // before the byte count, so a row can never be narrower than its pixels.
        if (!Enum.IsDefined(kind) || width is < 1 or > MaxSide || height is < 1 or > MaxSide
                || pitch < MinimumPitch(kind, width))
            return false;
        // A mono mask stacks AND over XOR, so its stated height is twice the image's.
        int imageRows = kind == PointerShapeKind.Monochrome ? height / 2 : height;
        if (kind == PointerShapeKind.Monochrome && height % 2 != 0)
            // An odd count cannot split into two masks of equal height.
            return false;
        // Worked case: a colour image 32 by 32 with pitch 128 needs exactly 4096 bytes. A mono
        // mask 32 wide with stated height 64 has a pitch of at least 4 and needs 256 bytes, and
        // its hot spot must lie in the first 32 rows. The product is taken as long so a large
        // pitch cannot wrap into a false match.
        return hotX < width
            && hotY < Math.Max(1, imageRows)
            && (long)pitch * height == pixelBytes
            && pixelBytes <= MaxPixelBytes;
    }

    /// <summary>
    /// Structural equality over the pixel <i>contents</i>, not the reference.
    /// </summary>
    /// <remarks>
    /// The compiler's generated equality compares <see cref="Pixels"/> with
    /// <see cref="EqualityComparer{T}.Default"/>, which for a <see cref="ReadOnlyMemory{T}"/>
    /// falls through to reference equality, so two copies of the same shape held in
    /// different arrays would be unequal.
    /// </remarks>
    public bool Equals(PointerShapeMessage? other)
        => other is not null
            && Kind == other.Kind && Width == other.Width && Height == other.Height
            && HotX == other.HotX && HotY == other.HotY && Pitch == other.Pitch
            && Pixels.Span.SequenceEqual(other.Pixels.Span);

    /// <summary>
    /// Hashes the same fields that Equals compares, including the bytes, so equal shapes hash
    /// equal; the cost grows with the pixel count.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = new();
        hash.Add(Kind);
        hash.Add(Width);
        hash.Add(Height);
        hash.Add(HotX);
        hash.Add(HotY);
        hash.Add(Pitch);
        hash.AddBytes(Pixels.Span);
        return hash.ToHashCode();
    }

    public override PointerShapeMessage Copy() => this with { };
}
