using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// What the redirections send with, provided by whatever holds the client's connection.
/// </summary>
/// <remarks>
/// Return false where nothing will be delivered.
/// </remarks>
public interface IDeviceChannel
{
    /// <summary>
    /// Send a control message to one session's client; false when there is no connection or it gave
    /// way.
    /// </summary>
    bool SendControl(SessionId sessionId, SessionMessage message);

    /// <summary>Send an encoded sound packet to one session's client.</summary>
    bool SendAudio(SessionId sessionId, ReadOnlySpan<byte> audioPacketMessage);

    /// <summary>
    /// Send something whose arrival matters, so its delivery can be reported back with the tag it was
    /// given; false when there is no connection or it gave way.
    /// </summary>
    bool SendBulk(SessionId sessionId, ReadOnlySpan<byte> bulkMessage, object deliveryTag);

    /// <summary>
    /// Finish the current acknowledged message stream without waiting for data that will never come.
    /// </summary>
    void EndUnacknowledged(SessionId sessionId);
}
