/*
 * The control half of SessionSocket: the datagrams of the rendezvous that LiteNetLib hands over as
 * unconnected messages. The server's peer info fills the candidates (ports on the server's own
 * address wait in the server-side batch), its relay acknowledgement lets Tick move on, a punch from
 * the peer is acknowledged with its own nonce, and a punch or an acknowledgement of this socket's
 * nonce confirms the address it came from. Everything runs on the poll thread.
 */
using System.Net;
using Galnevia.Protocol.Udp;

namespace Galnevia.Transport;

public sealed partial class SessionSocket
{
    /// <summary>
    /// Un datagramme de contrôle reçu hors connexion ; ceux d'une autre session, ou arrivés après
    /// la connexion, sont ignorés.
    /// </summary>
    private void OnUnconnected(IPEndPoint remoteEndPoint, ReadOnlySpan<byte> payload)
    {
        if (_stop || _phase >= Phase.Connected || payload.Length >= _controlBuffer.Length)
            return;
        // The payload is the codec's datagram without its protocol byte, which is put back in front.
        _controlBuffer[0] = UdpControlCodec.ProtocolByte;
        payload.CopyTo(_controlBuffer.AsSpan(1));
        if (!UdpControlCodec.TryParse(_controlBuffer.AsSpan(0, payload.Length + 1), out var message)
            || message.SessionId != _sessionId)
            return;

        var from = new IPEndPoint(remoteEndPoint.Address, remoteEndPoint.Port);
        var fromServer = from.Equals(_server);
        switch (message)
        {
            case PeerInfoDatagram info when fromServer:
                if (!_peerInfoReceived)
                    Trace?.Invoke($"peer info: {info.ReflexiveEndpoint}, local {string.Join(", ", info.LocalEndpoints)}");
                _peerInfoReceived = true;
                foreach (var endpoint in info.LocalEndpoints.Prepend(info.ReflexiveEndpoint))
                {
                    if (endpoint.Address.Equals(_server.Address))
                        AddServerSideCandidate(endpoint.Port);
                    else
                        AddCandidate(endpoint);
                }
                break;
            case RelayBoundDatagram when fromServer:
                _relayBound = true;
                break;
            case PunchDatagram punch when !fromServer && punch.Nonce != _nonce:
                // L'accusé rend le nonce du pair : c'est lui qui confirme le chemin de l'autre côté.
                var bytes = UdpControlCodec.Write(new PunchAckDatagram(_sessionId, punch.Nonce), _controlBuffer);
                _net.SendUnconnectedMessage(_controlBuffer, 1, bytes - 1, from);
                Confirm(from);
                break;
            case PunchAckDatagram ack when !fromServer && ack.Nonce == _nonce:
                Confirm(from);
                break;
        }
    }
}
