/*
 * Converts camera stream offers and answers to and from device parameter blocks. These are tagged
 * entries, read through DeviceParameters.TryGetValue and written through DeviceParameterWriter. An
 * offer lists modes and a codec mask, and an answer picks one codec, mode and rate setting, with
 * optional flags. Each type keeps its rules in a private Error property: TryRead uses it to reject
 * input and Write uses it to throw, so decoding and encoding accept the same values. ToArray sizes
 * a buffer with GetEncodedSize and then calls Write, so both must agree on what Write reserves.
 */
using System.Diagnostics.CodeAnalysis;
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>A resolution and frame rate one camera stream can run at.</summary>
/// <param name="Width">The width, in pixels.</param>
/// <param name="Height">The height, in pixels.</param>
/// <param name="Fps">The frames-per-second rate.</param>
public readonly record struct CameraMode(ushort Width, ushort Height, byte Fps)
{
    /// <summary>The number of bytes the mode occupies.</summary>
    public const int EncodedSize = 5;
}

/// <summary>A camera stream an agent is willing to run.</summary>
/// <remarks>
/// Wire layout: a modes entry (tag <c>1</c>) holding one or more modes, each
/// <c>u16 width, u16 height, u8 fps</c>, followed by a one-byte codec-mask entry (tag <c>2</c>).
/// </remarks>
/// <param name="Modes">The modes this camera can run at; one to <see cref="MaxModes"/>.</param>
/// <param name="Codecs">The codecs the camera can produce.</param>
public sealed record CameraOfferParameters(IReadOnlyList<CameraMode> Modes, VideoCodecMask Codecs)
{
    /// <summary>The most modes a device may offer at once.</summary>
    public const int MaxModes = 32;

    /// <summary>
    /// These tags find the two entries inside the block, and Write emits the modes entry before the
    /// codec entry.
    /// </summary>
    private const byte ModesTag = 1;
    private const byte CodecsTag = 2;

    /// <summary>Reads a camera offer from a device parameter block; <c>false</c> when absent or malformed.</summary>
    public static bool TryRead(ReadOnlySpan<byte> block, [NotNullWhen(true)] out CameraOfferParameters? offer)
    {
        offer = null;
        // The modes value must split evenly into 5-byte modes, with no more than MaxModes of them,
        // and the codec value must be exactly one byte. For example, a 10-byte modes value gives
        // two modes, while a 12-byte value is rejected. An empty modes value passes here and is
        // rejected later by Error.
        if (!DeviceParameters.TryGetValue(block, ModesTag, out var modes)
            || modes.Length % CameraMode.EncodedSize != 0 || modes.Length / CameraMode.EncodedSize > MaxModes
            || !DeviceParameters.TryGetValue(block, CodecsTag, out var codecs) || codecs.Length != 1)
        {
            return false;
        }

        // Each mode is read in wire order: width, height, then frame rate.
        var reader = new SpanReader(modes);
        var entries = new CameraMode[modes.Length / CameraMode.EncodedSize];
        for (var index = 0; index < entries.Length; index++)
        {
            if (!reader.TryU16(out var width) || !reader.TryU16(out var height) || !reader.TryU8(out var fps))
            {
                return false;
            }
            entries[index] = new CameraMode(width, height, fps);
        }

        // The single codec byte is cast to the mask as it is, and Error then rejects a zero mask
        // and any mode with a zero size or rate.
        var value = new CameraOfferParameters(entries, (VideoCodecMask)codecs[0]);
        if (value.Error is not null)
        {
            return false;
        }

        offer = value;
        return true;
    }

    /// <summary>
    /// Returns null when the value is valid and a message otherwise; the checks run in order, so a
    /// missing list is reported before a bad count.
    /// </summary>
    private string? Error
    {
        get
        {
            if (Modes is null)
            {
                return "The mode list is missing.";
            }
            if (Modes.Count is < 1 or > MaxModes)
            {
                return $"A camera offers 1 to {MaxModes} modes.";
            }
            if (Modes.Any(static mode => mode.Width == 0 || mode.Height == 0 || mode.Fps == 0))
            {
                return "Mode width, height and frame rate must be non-zero.";
            }
            return Codecs == VideoCodecMask.None ? "At least one codec must be offered." : null;
        }
    }

    /// <inheritdoc />
    public bool Equals(CameraOfferParameters? other)
        => other is not null && Codecs == other.Codecs && Modes.SequenceEqual(other.Modes);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Mixes in the codecs and every mode in list order, matching Equals, which compares the
        // mode lists element by element rather than by reference.
        var hash = new HashCode();
        hash.Add(Codecs);
        foreach (var mode in Modes)
        {
            hash.Add(mode);
        }
        return hash.ToHashCode();
    }

    /// <summary>The number of bytes the offer's encoded form occupies.</summary>
    /// <exception cref="ArgumentException">The offer is not valid.</exception>
    public int GetEncodedSize()
    {
        DeviceParameters.ThrowIfInvalid(Error);
        // Each entry costs 3 bytes beyond its value, so an offer with two modes takes 3 + 10 + 3 +
        // 1 = 17 bytes.
        return 3 + (Modes.Count * CameraMode.EncodedSize) + 3 + 1;
    }

    /// <summary>Writes the offer into <paramref name="destination"/>.</summary>
    /// <exception cref="ArgumentException">The offer is not valid.</exception>
    public int Write(Span<byte> destination)
    {
        // Validation comes first, so an invalid offer throws before the writer reserves any entry.
        DeviceParameters.ThrowIfInvalid(Error);
        var writer = new DeviceParameterWriter(destination);
        // Reserves the whole modes entry at once, then fills it through a SpanWriter at 5 bytes
        // per mode.
        var entries = new SpanWriter(writer.Reserve(ModesTag, Modes.Count * CameraMode.EncodedSize));
        foreach (var mode in Modes)
        {
            entries.U16(mode.Width); entries.U16(mode.Height); entries.U8(mode.Fps);
        }
        writer.Reserve(CodecsTag, 1)[0] = (byte)Codecs;
        // The writer's length is the total number of bytes written, the same count GetEncodedSize
        // gives for a valid offer.
        return writer.Length;
    }

    /// <summary>Copies the offer's encoded form into a new array.</summary>
    /// <exception cref="ArgumentException">The offer is not valid.</exception>
    public byte[] ToArray()
    {
        // GetEncodedSize also validates, so an invalid offer throws before the array is allocated.
        var buffer = new byte[GetEncodedSize()];
        Write(buffer);
        return buffer;
    }
}

/// <summary>The mode, codec and rate-control an agent chose from an offer.</summary>
/// <remarks>
/// Wire layout: an entry (tag <c>1</c>) holding <c>u8 codec, u16 width, u16 height,
/// u8 fps, u32 bitrateKbps, u16 keyframeIntervalMs</c>, followed by an optional one-byte flags entry
/// (tag <c>2</c>).
/// </remarks>
/// <param name="Codec">The codec the agent chose.</param>
/// <param name="Width">The chosen width, in pixels.</param>
/// <param name="Height">The chosen height, in pixels.</param>
/// <param name="Fps">The chosen frame rate.</param>
/// <param name="BitrateKbps">The target bit rate, in kilobits per second.</param>
/// <param name="KeyframeIntervalMs">The keyframe interval, in milliseconds.</param>
public readonly record struct CameraAnswerParameters(
    VideoCodec Codec, ushort Width, ushort Height, byte Fps, uint BitrateKbps, ushort KeyframeIntervalMs)
{
    private const byte Tag = 1;
    private const byte FlagsTag = 2;
    /// <summary>
    /// Codec, width, height, frame rate, bit rate and keyframe interval take 1 + 2 + 2 + 1 + 4 + 2
    /// = 12 bytes.
    /// </summary>
    private const int ValueSize = 1 + 2 + 2 + 1 + 4 + 2;

    /// <summary>The choice flags; <see cref="CameraAnswerFlags.None"/> sends no flags entry.</summary>
    public CameraAnswerFlags Flags { get; init; } = CameraAnswerFlags.None;

    /// <summary>Whether <see cref="CameraAnswerFlags.OnDemand"/> is set.</summary>
    public bool OnDemand => (Flags & CameraAnswerFlags.OnDemand) != 0;

    /// <summary>Reads an answer from a device parameter block; <c>false</c> when absent or malformed.</summary>
    public static bool TryRead(ReadOnlySpan<byte> block, out CameraAnswerParameters answer)
    {
        answer = default;
        if (!DeviceParameters.TryGetValue(block, Tag, out var value))
        {
            return false;
        }

        var reader = new SpanReader(value);
        // Fields are read in wire order, and Remaining must be zero, so a value longer than 12
        // bytes is rejected rather than having its tail ignored.
        if (!reader.TryU8(out var codec) || !reader.TryU16(out var width) || !reader.TryU16(out var height) ||
            !reader.TryU8(out var fps) || !reader.TryU32(out var bitrate) || !reader.TryU16(out var interval) ||
            reader.Remaining != 0)
        {
            return false;
        }

        var flags = CameraAnswerFlags.None;
        // The flags entry is optional; when present it must be exactly one byte, and that byte is
        // taken as the flags without checking its bits.
        if (DeviceParameters.TryGetValue(block, FlagsTag, out var flagValue))
        {
            if (flagValue.Length != 1)
            {
                return false;
            }
            flags = (CameraAnswerFlags)flagValue[0];
        }

        // Flags is set through its initializer because it is not a positional parameter.
        var parsed = new CameraAnswerParameters((VideoCodec)codec, width, height, fps, bitrate, interval) { Flags = flags };
        if (parsed.Error is not null)
        {
            return false;
        }

        answer = parsed;
        return true;
    }

    private string? Error
    {
        get
        {
            // Only codec values named in VideoCodec pass, while the bit rate and keyframe interval
            // may be zero.
            if (!Enum.IsDefined(Codec))
            {
                return "Unknown video codec.";
            }
            return Width != 0 && Height != 0 && Fps != 0 ? null : "Width, height and frame rate must be non-zero.";
        }
    }

    /// <summary>The number of bytes the answer's encoded form occupies.</summary>
    public int GetEncodedSize() => 3 + ValueSize + (Flags == CameraAnswerFlags.None ? 0 : 3 + 1);

    /// <summary>Writes the answer into <paramref name="destination"/>.</summary>
    /// <returns>The number of bytes written.</returns>
    /// <exception cref="ArgumentException">The answer is not valid.</exception>
    public int Write(Span<byte> destination)
    {
        DeviceParameters.ThrowIfInvalid(Error);
        var writer = new DeviceParameterWriter(destination);
        var value = new SpanWriter(writer.Reserve(Tag, ValueSize));
        value.U8((byte)Codec); value.U16(Width); value.U16(Height); value.U8(Fps); value.U32(BitrateKbps);
        value.U16(KeyframeIntervalMs);
        // The flags entry is written only when flags are set, so an answer takes 3 + 12 = 15 bytes
        // without it and 19 with it, matching GetEncodedSize.
        if (Flags != CameraAnswerFlags.None)
        {
            writer.Reserve(FlagsTag, 1)[0] = (byte)Flags;
        }
        return writer.Length;
    }

    /// <summary>Copies the answer's encoded form into a new array.</summary>
    /// <exception cref="ArgumentException">The answer is not valid.</exception>
    public byte[] ToArray()
    {
        // Write throws for an invalid answer, so no array is returned for one.
        var buffer = new byte[GetEncodedSize()];
        Write(buffer);
        return buffer;
    }
}
