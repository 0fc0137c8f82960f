/*
 * Converts a set of optional print options to and from a tagged parameter block. TryRead looks up
 * each known tag and rejects the whole block if any present value is malformed. GetEncodedSize,
 * Write and ToArray all check the same Error rule before producing bytes. GetEncodedSize must
 * count exactly what Write emits, because ToArray sizes its buffer from it.
 */
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>
/// The optional <c>parameters</c> block of the <c>print_job_begin</c> message: the user's print
/// options. Every member is optional and unknown parameters are ignored, so new options can be
/// added without a version bump.
/// </summary>
public readonly record struct PrintJobParameters(
    PaperSize? Paper = null,
    PrintSides? Sides = null,
    PrintOrientation? Orientation = null,
    PrintResolution? Resolution = null,
    PrintQuality? Quality = null,
    PrintColourMode? ColourMode = null)
{
    /// <summary>
    /// These tag numbers are shared by TryRead, GetEncodedSize and Write, so changing one changes
    /// the wire encoding on both sides.
    /// </summary>
    private const byte PaperTag = 1;
    private const byte SidesTag = 2;
    private const byte OrientationTag = 3;
    private const byte ResolutionTag = 4;
    private const byte QualityTag = 5;
    private const byte ColourModeTag = 6;

    /// <summary>
    /// Returns the first failing check in this order, or null when every present member is usable.
    /// A null member is never an error.
    /// </summary>
    private string? Error =>
        (Paper is { } paper && !paper.IsValid) ? "Paper width and height must be non-zero." :
        (Resolution is { } resolution && !resolution.IsValid) ? "The resolution must be non-zero." :
        (Sides is { } sides && !Enum.IsDefined(sides)) ? "Unknown sides." :
        (Orientation is { } orientation && !Enum.IsDefined(orientation)) ? "Unknown orientation." :
        (Quality is { } quality && !Enum.IsDefined(quality)) ? "Unknown quality." :
        (ColourMode is { } colourMode && !Enum.IsDefined(colourMode)) ? "Unknown colour mode." : null;

    /// <summary>Attempts to read a parameters block; unknown parameters are ignored.</summary>
    public static bool TryRead(ReadOnlySpan<byte> block, out PrintJobParameters parameters)
    {
        // Every false return leaves parameters at default, so a caller never sees a partly decoded
        // result.
        parameters = default;
        // A malformed block fails as a whole before any lookup. Unknown parameters are ignored
        // because tags not listed here are never queried.
        if (!DeviceParameters.IsWellFormed(block))
        {
            return false;
        }

        PaperSize? paper = null;
        if (DeviceParameters.TryGetValue(block, PaperTag, out var value))
        {
            var reader = new SpanReader(value);
            // The value must decode with no bytes left over and a non-zero size. A zero-sized
            // paper is rejected here rather than accepted and refused later by Write.
            if (!PaperSize.TryRead(ref reader, out var decoded) || reader.Remaining != 0 || !decoded.IsValid)
            {
                return false;
            }

            paper = decoded;
        }

        PrintSides? sides = null;
        if (DeviceParameters.TryGetValue(block, SidesTag, out value))
        {
            // A single-byte enum value of any other length, or a byte outside the defined members,
            // rejects the whole block, not just this parameter.
            if (value.Length != 1 || !Enum.IsDefined((PrintSides)value[0]))
            {
                return false;
            }

            sides = (PrintSides)value[0];
        }

        PrintOrientation? orientation = null;
        if (DeviceParameters.TryGetValue(block, OrientationTag, out value))
        {
            if (value.Length != 1 || !Enum.IsDefined((PrintOrientation)value[0]))
            {
                return false;
            }

            orientation = (PrintOrientation)value[0];
        }

        PrintResolution? resolution = null;
        if (DeviceParameters.TryGetValue(block, ResolutionTag, out value))
        {
            var reader = new SpanReader(value);
            if (!PrintResolution.TryRead(ref reader, out var decoded) || reader.Remaining != 0 || !decoded.IsValid)
            {
                return false;
            }

            resolution = decoded;
        }

        PrintQuality? quality = null;
        if (DeviceParameters.TryGetValue(block, QualityTag, out value))
        {
            if (value.Length != 1 || !Enum.IsDefined((PrintQuality)value[0]))
            {
                return false;
            }

            quality = (PrintQuality)value[0];
        }

        PrintColourMode? colourMode = null;
        if (DeviceParameters.TryGetValue(block, ColourModeTag, out value))
        {
            if (value.Length != 1 || !Enum.IsDefined((PrintColourMode)value[0]))
            {
                return false;
            }

            colourMode = (PrintColourMode)value[0];
        }

        parameters = new(paper, sides, orientation, resolution, quality, colourMode);
        return true;
    }

    /// <summary>The encoded size in bytes.</summary>
    public int GetEncodedSize()
    {
        DeviceParameters.ThrowIfInvalid(Error);
        // Each present entry costs 3 bytes of overhead plus its value length, matching what Write
        // reserves. For example, Paper and Sides alone give (3 + 8) + (3 + 1) = 15.
        return (Paper is null ? 0 : 3 + 8)
             + (Sides is null ? 0 : 3 + 1)
             + (Orientation is null ? 0 : 3 + 1)
             + (Resolution is null ? 0 : 3 + 4)
             + (Quality is null ? 0 : 3 + 1)
             + (ColourMode is null ? 0 : 3 + 1);
    }

    /// <summary>Writes the block directly into <paramref name="destination"/>, returning the
    /// length written.</summary>
    public int Write(Span<byte> destination)
    {
        // Validation runs before the writer touches destination.
        DeviceParameters.ThrowIfInvalid(Error);
        var writer = new DeviceParameterWriter(destination);
        if (Paper is { } paper)
        {
            var value = new SpanWriter(writer.Reserve(PaperTag, 8));
            paper.Write(ref value);
        }

        if (Sides is { } sides)
        {
            writer.Reserve(SidesTag, 1)[0] = (byte)sides;
        }

        if (Orientation is { } orientation)
        {
            writer.Reserve(OrientationTag, 1)[0] = (byte)orientation;
        }

        if (Resolution is { } resolution)
        {
            var value = new SpanWriter(writer.Reserve(ResolutionTag, 4));
            resolution.Write(ref value);
        }

        if (Quality is { } quality)
        {
            writer.Reserve(QualityTag, 1)[0] = (byte)quality;
        }

        if (ColourMode is { } colourMode)
        {
            writer.Reserve(ColourModeTag, 1)[0] = (byte)colourMode;
        }

        return writer.Length;
    }

    /// <summary>Encodes the block as its own byte array.</summary>
    public byte[] ToArray()
    {
        // Write fills the array exactly because the size comes from GetEncodedSize. Both validate,
        // so an invalid value fails at the sizing step.
        var result = new byte[GetEncodedSize()];
        Write(result);
        return result;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(nameof(PrintJobParameters));
        builder.Append(" { ");
        // PrintMembers always returns true, so a space always precedes the closing brace. A null
        // member prints as nothing after its equals sign.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append($"{nameof(Paper)} = {Paper}");
        builder.Append($", {nameof(Sides)} = {Sides}");
        builder.Append($", {nameof(Orientation)} = {Orientation}");
        builder.Append($", {nameof(Resolution)} = {Resolution}");
        builder.Append($", {nameof(Quality)} = {Quality}");
        builder.Append($", {nameof(ColourMode)} = {ColourMode}");
        return true;
    }
}
