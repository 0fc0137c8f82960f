/*
 * Encodes the tag 0x01 audio entry in two forms: a guest's offer of a sample rate, a channel count
 * and a mask of acceptable codecs, and a controller's answer fixing one codec with its rate,
 * channels, frame duration and bitrate. Both types locate their tag with
 * DeviceParameters.TryGetValue, read fixed-width fields, require the value to end exactly there,
 * then reject anything their Error refuses. Writing validates with the same Error, so what Write
 * lays passes the same checks when read.
 */
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>
/// The audio format a guest proposes for its playback stream: the entry with the tag <c>0x01</c>
/// in the guest's message opening a connection.
/// </summary>
public readonly record struct AudioOfferParameters(
    uint SampleRateHz,
    byte Channels,
    AudioCodecMask Codecs)
{
    /// <summary>
    /// The answer uses the same tag; the two are told apart only by which message carries the
    /// block.
    /// </summary>
    private const byte Tag = 0x01;
    /// <summary>
    /// Four bytes of sample rate, one of channels and one of codec mask, so the whole entry is 3 +
    /// 6 = 9 bytes.
    /// </summary>
    private const int ValueSize = 4 + 1 + 1;

    private string? Error
    {
        get
        {
            if (SampleRateHz == 0 || Channels == 0)
                return "The sample rate and the channel count must be non-zero.";
            // A mask with no bit set offers nothing to choose from; bits with no named member are
            // not checked.
            if (Codecs == 0)
                return "At least one codec must be offered.";
            return null;
        }
    }

    /// <summary>
    /// Reads the offer from the block; returns false when no audio entry is there, the entry is
    /// invalid, or the entry does not end where its value ends.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> block, out AudioOfferParameters offer)
    {
        offer = default;
        if (!DeviceParameters.TryGetValue(block, Tag, out var value)) return false;

        var reader = new SpanReader(value);
        // Exactly six bytes must be present; a longer value is refused even when its first fields
        // are valid.
        if (!reader.TryU32(out var sampleRateHz) || !reader.TryU8(out var channels)
            || !reader.TryU8(out var codecs) || reader.Remaining != 0)
        {
            return false;
        }

        var proposed = new AudioOfferParameters(sampleRateHz, channels, (AudioCodecMask) codecs);
        // Decoded values go through the same checks as Write, so a zero rate, zero channels or an
        // empty mask read from the block gives false and leaves offer at default.
        if (proposed.Error is not null) return false;

        offer = proposed;
        return true;
    }

    /// <summary>Gets the size of the entry without writing it.</summary>
    public int GetEncodedSize()
        => DeviceParameters.EntryHeaderSize + ValueSize;

    /// <summary>Writes the entry into the destination and returns its size; validates the offer.</summary>
    public int Write(Span<byte> destination)
    {
        // GetEncodedSize needs no validation because the size is fixed, but Write does;
        // default(AudioOfferParameters) has every field zero and throws here.
        DeviceParameters.ThrowIfInvalid(Error);

        // A fresh writer lays only this one entry at the start of the destination, so the returned
        // Length is 9 whenever Reserve succeeds.
        var writer = new DeviceParameterWriter(destination);
        var value = new SpanWriter(writer.Reserve(Tag, ValueSize));
        value.U32(SampleRateHz);
        value.U8(Channels);
        value.U8((byte) Codecs);
        return writer.Length;
    }

    /// <summary>Copies the entry into a new array.</summary>
    public byte[] ToArray()
    {
        var array = new byte[GetEncodedSize()];
        Write(array);
        return array;
    }
}

/// <summary>
/// The audio format a controller has decided the guest streams: the entry with the tag
/// <c>0x01</c> in the controller's message.
/// </summary>
public readonly record struct AudioAnswerParameters(
    AudioCodec Codec,
    uint SampleRateHz,
    byte Channels,
    uint FrameMicros,
    uint BitrateBps)
{
    private const byte Tag = 0x01;
    /// <summary>
    /// Fields in order are codec 1, sample rate 4, channels 1, frame duration 4 and bitrate 4
    /// bytes, so the entry is 3 + 14 = 17 bytes.
    /// </summary>
    private const int ValueSize = 1 + 4 + 1 + 4 + 4;

    private string? Error
    {
        get
        {
            // Unlike the offer's mask, the codec must be a single named AudioCodec value.
            if (!Enum.IsDefined(Codec))
                return "Unknown audio codec.";
            // A zero bitrate is not refused; only the other three numbers must be non-zero.
            if (SampleRateHz == 0 || Channels == 0 || FrameMicros == 0)
                return "The sample rate, the channel count and the frame duration must be non-zero.";
            return null;
        }
    }

    /// <summary>
    /// Reads the answer from the block; returns false when no audio entry is there, the entry is
    /// invalid, or the entry does not end where its value ends.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> block, out AudioAnswerParameters answer)
    {
        answer = default;
        if (!DeviceParameters.TryGetValue(block, Tag, out var value)) return false;

        var reader = new SpanReader(value);
        // Read in the order Write lays them; the value must be exactly 14 bytes.
        if (!reader.TryU8(out var codec) || !reader.TryU32(out var sampleRateHz)
            || !reader.TryU8(out var channels) || !reader.TryU32(out var frameMicros)
            || !reader.TryU32(out var bitrateBps) || reader.Remaining != 0)
        {
            return false;
        }

        var parsed = new AudioAnswerParameters((AudioCodec) codec, sampleRateHz, channels,
            frameMicros, bitrateBps);
        // The cast above accepts any byte, so this check is what turns an unknown codec number
        // into false.
        if (parsed.Error is not null) return false;

        answer = parsed;
        return true;
    }

    /// <summary>Gets the size of the entry without writing it.</summary>
    public int GetEncodedSize()
        => DeviceParameters.EntryHeaderSize + ValueSize;

    /// <summary>Writes the entry into the destination and returns its size; validates the answer.</summary>
    public int Write(Span<byte> destination)
    {
        // Validated before the writer lays its header, so an invalid answer leaves the destination
        // untouched.
        DeviceParameters.ThrowIfInvalid(Error);

        var writer = new DeviceParameterWriter(destination);
        var value = new SpanWriter(writer.Reserve(Tag, ValueSize));
        value.U8((byte) Codec);
        value.U32(SampleRateHz);
        value.U8(Channels);
        value.U32(FrameMicros);
        value.U32(BitrateBps);
        return writer.Length;
    }

    /// <summary>Copies the entry into a new array.</summary>
    public byte[] ToArray()
    {
        // GetEncodedSize is fixed at 17, so the array is sized without validation; Write then
        // validates and may throw.
        var array = new byte[GetEncodedSize()];
        Write(array);
        return array;
    }
}
