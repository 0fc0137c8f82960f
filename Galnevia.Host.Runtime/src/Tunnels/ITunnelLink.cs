/*
 * Sends session control messages and tunnel data, each returning a bool, and ends a session's
 * connection with a reason and text.
 */
using System;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Tunnels;

public interface ITunnelLink
{
    bool SendControl(SessionId sessionId, SessionMessage message);

    bool SendTunnelData(SessionId sessionId, ReadOnlySpan<byte> message, object deliveryTag);

    void EndConnection(SessionId sessionId, EndReason reason, string text);
}
