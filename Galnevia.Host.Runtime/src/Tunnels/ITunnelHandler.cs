/*
 * Receives a session's tunnel and SSH access traffic: a link start that returns the link features,
 * tunnel open, close, window and data, SSH access and key requests, delivery notices carrying an
 * opaque tag object, and connection close.
 */
using System;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Tunnels;

public interface ITunnelHandler
{
    LinkFeatures OnStartLink(SessionId sessionId, string clientName);

    void OnTunnelOpen(SessionId sessionId, TunnelOpenMessage open, AskedGrant grant);

    void OnTunnelClose(SessionId sessionId, TunnelCloseMessage close);

    void OnTunnelWindow(SessionId sessionId, TunnelWindowMessage window);

    /// <summary>
    /// The payload is a span that cannot outlive the call, so a handler must copy any bytes it
    /// keeps.
    /// </summary>
    void OnTunnelData(SessionId sessionId, in TunnelDataHeader header, ReadOnlySpan<byte> payload);

    void OnSshAccess(SessionId sessionId, SshAccessMessage access, AskedGrant grant);

    void OnSshKeyAttach(SessionId sessionId, SshKeyAttachMessage attach, AskedGrant grant);

    void OnSshKeyDetach(SessionId sessionId, SshKeyDetachMessage detach, AskedGrant grant);

    void OnSshKeyList(SessionId sessionId);

    void OnDelivered(SessionId sessionId, object deliveryTag);

    void OnConnectionClosed(SessionId sessionId);
}
