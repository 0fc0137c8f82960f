/*
 * Translates control datagrams between the form LiteNetLib puts on the wire and the form of
 * UdpControlCodec. LiteNetLib sends an unconnected message as one header byte followed by the
 * payload, and the session socket's payload is a codec datagram without its protocol byte, so the
 * two forms differ only in their first byte. The relay server, which reads the socket itself, uses
 * this to tell control datagrams from the peers' relayed traffic and to answer in the form that the
 * peers' LiteNetLib managers accept.
 */
using Galnevia.Protocol.Udp;

namespace Galnevia.Transport;

/// <summary>
/// Le format des datagrammes de contrôle tels que LiteNetLib les envoie et les reçoit.
/// </summary>
internal static class LiteNetWire
{
    /// <summary>
    /// The header byte of a LiteNetLib 2.x unconnected message (PacketProperty.UnconnectedMessage,
    /// no connection number, not fragmented).
    /// </summary>
    internal const byte UnconnectedHeader = 9;

    /// <summary>
    /// True for an unconnected LiteNetLib message whose payload starts with a control type; every
    /// connected LiteNetLib packet has another header byte.
    /// </summary>
    public static bool IsControl(ReadOnlySpan<byte> datagram)
        => datagram.Length >= 2 && datagram[0] == UnconnectedHeader
           && Enum.IsDefined((UdpControlType)datagram[1]);

    /// <summary>
    /// Copies a control datagram into <paramref name="destination"/> in the codec's form; false
    /// when it is not one or does not fit.
    /// </summary>
    public static bool TryToCodecForm(ReadOnlySpan<byte> datagram, Span<byte> destination, out int bytes)
    {
        bytes = 0;
        if (!IsControl(datagram) || datagram.Length > destination.Length)
            return false;
        datagram.CopyTo(destination);
        destination[0] = UdpControlCodec.ProtocolByte;
        bytes = datagram.Length;
        return true;
    }

    /// <summary>
    /// Writes <paramref name="message"/> as LiteNetLib delivers an unconnected message and returns
    /// its length.
    /// </summary>
    public static int WriteControl(UdpControlMessage message, Span<byte> destination)
    {
        var bytes = UdpControlCodec.Write(message, destination);
        destination[0] = UnconnectedHeader;
        return bytes;
    }
}
