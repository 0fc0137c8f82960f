/*
 * Converts an IP endpoint to and from a compact binary form made of one family byte (4 or 6), the
 * raw address bytes, and the port as a little-endian 16-bit value. Write gets its output size from
 * GetSize, which throws for anything IsEncodable refuses, so a caller can size a buffer with
 * GetSize or MaxSize before calling Write. TryRead is the tolerant inverse. It returns false on
 * malformed input instead of throwing, and it reports how many bytes it used so that several
 * endpoints can be read back to back from one buffer.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;

namespace Galnevia.Protocol.Udp;

/// <summary>
/// Encodes and decodes IP endpoints carried by UDP handshake and control
/// messages.
/// </summary>
public static class UdpEndpointCodec
{
    private const int IPv4AddressBytes = 4;
    private const int IPv6AddressBytes = 16;

    public const byte FamilyIPv4 = 4;
    public const byte FamilyIPv6 = 6;
    /// <summary>
    /// The size is the family byte plus the address plus the port: 1 + 4 + 2 = 7 bytes for IPv4 and
    /// 1 + 16 + 2 = 19 bytes for IPv6.
    /// </summary>
    public const int IPv4Size = 1 + IPv4AddressBytes + sizeof(ushort);
    public const int IPv6Size = 1 + IPv6AddressBytes + sizeof(ushort);
    public const int MaxSize = IPv6Size;

    public static bool IsEncodable([NotNullWhen(true)] IPEndPoint? endpoint)
    {
        // A port of zero is refused here, and TryRead also rejects a zero port, so whatever Write
        // accepts can be read back.
        if (endpoint is not null
            && endpoint.Port > 0
            && endpoint.AddressFamily is
                AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
        {
            return true;
        }
        return false;
    }

    public static int GetSize(IPEndPoint endpoint)
    {
        EnsureEncodable(endpoint);
        return endpoint.AddressFamily == AddressFamily.InterNetwork
            ? IPv4Size
            : IPv6Size;
    }

    public static bool TryRead(
        ReadOnlySpan<byte> source,
        [NotNullWhen(true)] out IPEndPoint? endpoint,
        out int bytesConsumed
    )
    {
        endpoint = null;
        bytesConsumed = 0;
        if (source.IsEmpty)
        {
            return false;
        }
        // An unknown family byte maps to zero address bytes, and the size check below treats that
        // as a failure.
        int addressBytes = source[0] switch
        {
            FamilyIPv4 => IPv4AddressBytes,
            FamilyIPv6 => IPv6AddressBytes,
            _ => 0,
        };
        // A leading 4 needs 7 bytes. Any bytes past that are left for the caller, and
        // bytesConsumed tells it where they start.
        int size = 1 + addressBytes + sizeof(ushort);
        if (addressBytes == 0 || source.Length < size)
        {
            return false;
        }
        // The port sits right after the address, at offset 5 for IPv4 or offset 17 for IPv6.
        ushort port = BinaryPrimitives.ReadUInt16LittleEndian(
            source[(1 + addressBytes)..]
        );
        if (port == 0)
        {
            return false;
        }
        endpoint = new IPEndPoint(
            new IPAddress(source.Slice(1, addressBytes)),
            port
        );
        bytesConsumed = size;
        return true;
    }

    public static int Write(IPEndPoint endpoint, Span<byte> destination)
    {
        int size = GetSize(endpoint);
        if (destination.Length < size)
        {
            throw new ArgumentException(
                "Destination buffer is too small.",
                nameof(destination)
            );
        }
        bool ipv4 = endpoint.AddressFamily == AddressFamily.InterNetwork;
        destination[0] = ipv4 ? FamilyIPv4 : FamilyIPv6;
        // Recovers the address length from the size: 7 - 1 - 2 = 4, or 19 - 1 - 2 = 16.
        int addressBytes = size - 1 - sizeof(ushort);
        if (!endpoint.Address.TryWriteBytes(
                destination.Slice(1, addressBytes),
                out int written) ||
            written != addressBytes)
        {
            throw new ArgumentException(
                "The address cannot be encoded.",
                nameof(endpoint)
            );
        }
        // The port always fills the last two bytes of the encoded span, whichever family was
        // written.
        BinaryPrimitives.WriteUInt16LittleEndian(
            destination.Slice(size - sizeof(ushort)),
            checked((ushort)endpoint.Port)
        );
        return size;
    }

    private static void EnsureEncodable(IPEndPoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (!IsEncodable(endpoint))
        {
            throw new ArgumentException(
                "Only IPv4 and IPv6 endpoints with a non-zero port can be encoded.",
                nameof(endpoint)
            );
        }
    }
}
