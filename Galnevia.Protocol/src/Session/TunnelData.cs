/*
 * Frames relayed tunnel data and encodes SSH access parameters. A data-tunnel frame is the tag
 * byte 44, a two-byte tunnel id, and a payload that runs to the end of the message. TryRead and
 * both Write overloads enforce the same rules, a nonzero id and 1 to MaxPayloadSize payload bytes,
 * so whatever is written reads back. SshAccessParameters stores user, host key and flags as tagged
 * entries of a DeviceParameters block, and its reader and writer share the 256- and 1024-byte
 * limits and the single flags byte.
 */
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>
/// The fixed wire header of one data-tunnel frame: the kind tag and the tunnel id. The header
/// carries no payload length — a frame's payload runs to the end of its message.
/// </summary>
/// <param name="TunnelId">The id the server assigns the tunnel it opens. Zero is reserved and rejected on read.</param>
public readonly record struct TunnelDataHeader(ushort TunnelId)
{
    /// <summary>
    /// The encoded header length: the kind tag plus the tunnel id.
    /// </summary>
    public const int Size = 3;

    /// <summary>The largest payload a data tunnel carries per chunk — 16 kilobytes.</summary>
    public const int MaxPayloadSize = 16384;

    /// <summary>
    /// The encoded length of the largest chunk: the header plus a maximum payload.
    /// </summary>
    public const int MaxMessageSize = Size + MaxPayloadSize;

    /// <summary>
    /// Reads a data-tunnel frame: the header and its payload, which is everything the message
    /// carries after the header. False for any message that is not exactly one well-formed frame.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> message, out TunnelDataHeader header, out ReadOnlySpan<byte> payload)
    {
        // Both out values are assigned up front because every false return leaves them at their
        // defaults.
        header = default;
        payload = default;

        // Reading goes tag, then id, then a check on what remains. A three-byte message with a
        // valid tag and id 5 has zero payload bytes left and is rejected, and the largest accepted
        // message is MaxMessageSize bytes.
        var reader = new SpanReader(message);
        // A zero id is reserved, and a chunk carries 1 to MaxPayloadSize payload bytes.
        if (!reader.TryU8(out var kind) || kind != 44
            || !reader.TryU16(out var tunnelId)
            || tunnelId == 0 || reader.Remaining is < 1 or > MaxPayloadSize)
        {
            return false;
        }

        header = new TunnelDataHeader(tunnelId);
        payload = reader.Rest;
        return true;
    }

    /// <summary>Writes the frame header as an exact prefix of <paramref name="destination"/>.</summary>
    public int Write(Span<byte> destination)
    {
        // The zero check mirrors TryRead, so this method never writes a header the reader refuses.
        if (TunnelId == 0)
        {
            throw new ArgumentException("A tunnel id is not zero.");
        }

        var writer = new SpanWriter(destination);
        writer.U8(44);
        writer.U16(TunnelId);
        // The two-argument Write assumes this prefix spans Size bytes when it places the payload.
        return writer.Position;
    }

    /// <summary>Writes the header then <paramref name="payload"/>, a frame held as separate pieces.</summary>
    public int Write(ReadOnlySpan<byte> payload, Span<byte> destination)
    {
        if (payload.Length is < 1 or > MaxPayloadSize)
        {
            throw new ArgumentException($"A chunk carries 1 to {MaxPayloadSize} payload bytes.", nameof(payload));
        }
        // Both checks run before anything is written, so a bad payload or a short buffer leaves
        // destination untouched.
        if (destination.Length < Size + payload.Length)
        {
            throw new ArgumentException("Destination buffer is too small.", nameof(destination));
        }

        Write(destination);
        payload.CopyTo(destination[Size..]);
        return Size + payload.Length;
    }
}

/// <summary>
/// The session-startup block for an SSH access, encoded as tagged entries — see
/// <see cref="DeviceParameters"/>.
/// </summary>
/// <param name="User">The Windows account to log on as.</param>
/// <param name="HostKey">The OpenSSH-encoded host public key used for host-key verification.</param>
/// <param name="Flags">The access flags, one byte on the wire.</param>
public readonly record struct SshAccessParameters(string User, string HostKey, SshAccessFlags Flags)
{
    /// <summary>Parameter tag for the Windows account name.</summary>
    public const byte UserTag = 1;

    /// <summary>Parameter tag for the OpenSSH host public key blob.</summary>
    public const byte HostKeyTag = 2;

    /// <summary>Parameter tag for the access flags, one flag byte.</summary>
    public const byte FlagsTag = 3;

    /// <summary>Reads the block back out, validating its limits; false when it is not well formed.</summary>
    public static bool TryRead(ReadOnlySpan<byte> block, out SshAccessParameters access)
    {
        access = default;
        // IsWellFormed runs before any lookup, and each tag must be present. The byte limits match
        // those CheckedLength enforces on write.
        if (!DeviceParameters.IsWellFormed(block)
            || !DeviceParameters.TryGetValue(block, UserTag, out var user) || user.Length > 256
            || !DeviceParameters.TryGetValue(block, HostKeyTag, out var hostKey) || hostKey.Length > 1024
            || !DeviceParameters.TryGetValue(block, FlagsTag, out var flags) || flags.Length != 1)
        {
            return false;
        }

        try
        {
            // throwOnInvalidBytes makes invalid UTF-8 raise DecoderFallbackException, which is
            // caught below as a false result, rather than decoding into replacement characters.
            var utf8 = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            access = new SshAccessParameters(utf8.GetString(user), utf8.GetString(hostKey), (SshAccessFlags)flags[0]);
        }
        catch (System.Text.DecoderFallbackException)
        {
            return false;
        }

        return true;
    }

    /// <summary>The encoded size of the block.</summary>
    public int GetEncodedSize() =>
        3 + CheckedLength(User, 256, "user") +
        3 + CheckedLength(HostKey, 1024, "host key") +
        3 + 1;

    /// <summary>Writes the block into <paramref name="destination"/> and returns its length.</summary>
    public int Write(Span<byte> destination)
    {
        // GetEncodedSize also runs the null and length checks, so a null or oversized field throws
        // before anything is written. For a 3-byte user and a 100-byte host key it is
        // 3+3+3+100+3+1 = 113.
        var required = GetEncodedSize();
        if (destination.Length < required)
        {
            throw new ArgumentException("Destination buffer is too small.", nameof(destination));
        }

        var writer = new DeviceParameterWriter(destination);
        writer.Add(UserTag, System.Text.Encoding.UTF8.GetBytes(User));
        writer.Add(HostKeyTag, System.Text.Encoding.UTF8.GetBytes(HostKey));
        // The flags entry is reserved at one byte, and that byte is filled in place.
        writer.Reserve(FlagsTag, 1)[0] = (byte)Flags;
        return writer.Length;
    }

    /// <summary>The block serialised to fresh bytes.</summary>
    public byte[] ToArray()
    {
        // The array is sized exactly, so the size check in Write always passes.
        var bytes = new byte[GetEncodedSize()];
        Write(bytes);
        return bytes;
    }

    private static int CheckedLength(string text, int maxBytes, string what)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The limits count UTF-8 bytes, not characters: 128 two-byte characters make 256 bytes and
        // pass the user limit, while 129 make 258 and throw.
        var length = System.Text.Encoding.UTF8.GetByteCount(text);
        if (length > maxBytes)
        {
            throw new ArgumentException($"The {what} is limited to {maxBytes} UTF-8 bytes.");
        }

        return length;
    }
}
