using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// The redirected devices' entry from the connection's message loop, which calls for each device
/// message that arrived on a session's connection.
/// </summary>
public interface IDeviceMessageHandler
{
    /// <summary>One device redirection arrives and the client waits for an answer.</summary>
    void OnDeviceOffer(SessionId sessionId, DeviceOfferMessage offer);

    /// <summary>The client takes the device back.</summary>
    void OnDeviceClose(SessionId sessionId, DeviceCloseMessage close);

    /// <summary>The client asks for an occupant of a device to be closed.</summary>
    void OnDeviceOccupantClose(SessionId sessionId, DeviceOccupantCloseMessage request);

    /// <summary>What a sent job did.</summary>
    void OnPrintJobResult(SessionId sessionId, PrintJobResultMessage result);

    /// <summary>One assembled audio packet message.</summary>
    void OnAudioPacket(SessionId sessionId, ReadOnlySpan<byte> message);

    /// <summary>One assembled video chunk message.</summary>
    void OnVideoChunk(SessionId sessionId, ReadOnlySpan<byte> message);

    /// <summary>A bulk message was delivered, with the tag it was sent under.</summary>
    void OnBulkDelivered(SessionId sessionId, object deliveryTag);
}
