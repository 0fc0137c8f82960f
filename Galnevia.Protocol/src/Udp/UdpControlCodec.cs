/*
 * Writes and reads the UDP control datagrams of the rendezvous: one protocol byte, the type byte,
 * the 16 bytes of the session id, then the fields of the type in order. Tokens are 16-byte
 * blocks, roles one byte, nonces little-endian 32-bit values, and endpoints go through
 * UdpEndpointCodec, a list being one count byte followed by at most MaxEndpoints endpoints. Write
 * sizes a message before it writes anything; TryParse is the strict inverse and refuses a wrong
 * protocol byte, an unknown type or role, a bad endpoint, a list that is too long and any byte
 * left over, so whatever it accepts was written by Write.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Udp;

/// <summary>
/// Encodes and decodes the control datagrams exchanged with the rendezvous and relay service and
/// between the two peers while they punch.
/// </summary>
public static class UdpControlCodec
{
    /// <summary>The first byte of every control datagram in this form.</summary>
    public const byte ProtocolByte = 0x47;

    /// <summary>The most endpoints one list carries.</summary>
    public const int MaxEndpoints = 8;

    /// <summary>
    /// The largest datagram: a peer-info with an IPv6 reflexive endpoint and a full list of IPv6
    /// endpoints, 2 + 16 + 19 + 1 + 8 * 19 = 190 bytes.
    /// </summary>
    public const int MaxSize = 2 + Block16.Size + UdpEndpointCodec.MaxSize + 1 + MaxEndpoints * UdpEndpointCodec.MaxSize;

    /// <summary>The datagram in a new array of its exact size.</summary>
    public static byte[] ToArray(UdpControlMessage message)
    {
        var bytes = new byte[GetSize(message)];
        Write(message, bytes);
        return bytes;
    }

    /// <summary>Writes the datagram to the front of <paramref name="destination"/> and returns its length.</summary>
    /// <exception cref="ArgumentException">The message cannot be encoded, or the destination is too short.</exception>
    public static int Write(UdpControlMessage message, Span<byte> destination)
    {
        var size = GetSize(message);
        if (destination.Length < size)
        {
            throw new ArgumentException("Destination buffer is too small.", nameof(destination));
        }

        var writer = new SpanWriter(destination);
        writer.U8(ProtocolByte);
        writer.U8((byte)message.Type);
        writer.Block16(message.SessionId.Value);
        switch (message)
        {
            case RegisterDatagram register:
                writer.U8((byte)register.Role);
                writer.Block16(register.Token.Value);
                WriteEndpoints(ref writer, register.LocalEndpoints);
                break;
            case PeerInfoDatagram peerInfo:
                WriteEndpoint(ref writer, peerInfo.ReflexiveEndpoint);
                WriteEndpoints(ref writer, peerInfo.LocalEndpoints);
                break;
            case PunchDatagram punch:
                writer.U32(punch.Nonce);
                break;
            case PunchAckDatagram ack:
                writer.U32(ack.Nonce);
                break;
            case RelayBindDatagram bind:
                writer.U8((byte)bind.Role);
                writer.Block16(bind.Token.Value);
                break;
        }
        return writer.Position;
    }

    /// <summary>Reads one whole datagram; false for anything <see cref="Write"/> would not have produced.</summary>
    public static bool TryParse(ReadOnlySpan<byte> datagram, [NotNullWhen(true)] out UdpControlMessage? message)
    {
        message = null;
        var reader = new SpanReader(datagram);
        if (!reader.TryU8(out var protocol) || protocol != ProtocolByte
            || !reader.TryU8(out var type) || !reader.TryBlock16(out var id))
        {
            return false;
        }

        var sessionId = new SessionId(id);
        switch ((UdpControlType)type)
        {
            case UdpControlType.Register:
                if (TryRole(ref reader, out var role) && reader.TryBlock16(out var token)
                    && TryEndpoints(ref reader, out var locals))
                {
                    message = new RegisterDatagram(sessionId, role, new SessionToken(token), locals);
                }
                break;
            case UdpControlType.PeerInfo:
                if (UdpEndpointCodec.TryRead(reader.Rest, out var reflexive, out var used)
                    && reader.TryBytes(used, out _) && TryEndpoints(ref reader, out var peerLocals))
                {
                    message = new PeerInfoDatagram(sessionId, reflexive, peerLocals);
                }
                break;
            case UdpControlType.Punch:
                if (reader.TryU32(out var nonce))
                {
                    message = new PunchDatagram(sessionId, nonce);
                }
                break;
            case UdpControlType.PunchAck:
                if (reader.TryU32(out var acked))
                {
                    message = new PunchAckDatagram(sessionId, acked);
                }
                break;
            case UdpControlType.RelayBind:
                if (TryRole(ref reader, out var bindRole) && reader.TryBlock16(out var relayToken))
                {
                    message = new RelayBindDatagram(sessionId, bindRole, new SessionToken(relayToken));
                }
                break;
            case UdpControlType.RelayBound:
                message = new RelayBoundDatagram(sessionId);
                break;
        }

        // A datagram with bytes past its last field is refused whole.
        if (message is null || reader.Remaining != 0)
        {
            message = null;
            return false;
        }
        return true;
    }

    private static int GetSize(UdpControlMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var size = 2 + Block16.Size;
        return message switch
        {
            RegisterDatagram register => size + 1 + Block16.Size + GetSize(register.LocalEndpoints),
            PeerInfoDatagram peerInfo => size + UdpEndpointCodec.GetSize(peerInfo.ReflexiveEndpoint)
                + GetSize(peerInfo.LocalEndpoints),
            PunchDatagram or PunchAckDatagram => size + sizeof(uint),
            RelayBindDatagram => size + 1 + Block16.Size,
            RelayBoundDatagram => size,
            _ => throw new ArgumentException($"Unsupported UDP control message {message.GetType().Name}.", nameof(message)),
        };
    }

    private static int GetSize(IReadOnlyList<IPEndPoint> endpoints)
    {
        if (endpoints.Count > MaxEndpoints)
        {
            throw new ArgumentException($"A control datagram carries at most {MaxEndpoints} endpoints.", nameof(endpoints));
        }
        var size = 1;
        foreach (var endpoint in endpoints)
        {
            size += UdpEndpointCodec.GetSize(endpoint);
        }
        return size;
    }

    private static void WriteEndpoints(ref SpanWriter writer, IReadOnlyList<IPEndPoint> endpoints)
    {
        writer.U8((byte)endpoints.Count);
        foreach (var endpoint in endpoints)
        {
            WriteEndpoint(ref writer, endpoint);
        }
    }

    private static void WriteEndpoint(ref SpanWriter writer, IPEndPoint endpoint)
        => UdpEndpointCodec.Write(endpoint, writer.Reserve(UdpEndpointCodec.GetSize(endpoint)));

    private static bool TryRole(ref SpanReader reader, out PeerRole role)
    {
        role = default;
        if (!reader.TryU8(out var value) || value > (byte)PeerRole.Client)
        {
            return false;
        }
        role = (PeerRole)value;
        return true;
    }

    private static bool TryEndpoints(ref SpanReader reader, out IReadOnlyList<IPEndPoint> endpoints)
    {
        endpoints = [];
        if (!reader.TryU8(out var count) || count > MaxEndpoints)
        {
            return false;
        }
        var list = new IPEndPoint[count];
        for (var i = 0; i < count; i++)
        {
            if (!UdpEndpointCodec.TryRead(reader.Rest, out var endpoint, out var used) || !reader.TryBytes(used, out _))
            {
                return false;
            }
            list[i] = endpoint;
        }
        endpoints = list;
        return true;
    }
}
