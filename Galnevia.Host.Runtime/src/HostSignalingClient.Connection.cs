/*
 * One connection of the signalling client from start to end: the socket is opened within the
 * connect timeout, the host says hello with its identity, features, platform and monitors, and the
 * server's first answer decides the rest. A welcome brings the host online until the receive loop
 * ends; a rejection is raised and waits long; a close before any answer is a refusal. Every send
 * goes through one gate, so frames never interleave on the socket.
 */
using System.Net;
using System.Net.WebSockets;
using Galnevia.Protocol;
using Galnevia.Protocol.Signaling;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime;

public sealed partial class HostSignalingClient
{
    /// <summary>Makes one connection, serves it until it ends and says how it ended.</summary>
    private async Task<ConnectionOutcome> RunConnectionAsync(CancellationToken stop)
    {
        using var socket = new ClientWebSocket();
        var buffer = new byte[MaxFrameSize];
        try
        {
            using (var connecting = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                connecting.CancelAfter(_options.ConnectTimeout);
                try
                {
                    await socket.ConnectAsync(_address, connecting.Token).ConfigureAwait(false);
                }
                catch (WebSocketException exception) when (
                    socket.HttpStatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    _logger.LogWarning("The server refused the signalling connection: {Error}", exception.Message);
                    return ConnectionOutcome.Refused;
                }
            }

            IReadOnlyList<HostMonitor>? monitors;
            lock (_gate)
                monitors = _monitors;
            var hello = new HostHelloSignal(_deviceId, _deviceSecret, _identityKey, _options.AppVersion,
                _options.Features, _platform, monitors);
            if (!await SendAsync(socket, () => hello, stop).ConfigureAwait(false))
                return ConnectionOutcome.Failed;

            // The first message that is not a ping decides whether this host is in service.
            Received answer;
            using (var waiting = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                waiting.CancelAfter(_options.WelcomeTimeout);
                while (true)
                {
                    answer = await ReceiveAsync(socket, buffer).WaitAsync(waiting.Token).ConfigureAwait(false);
                    if (answer.Message is PingSignal)
                    {
                        await SendAsync(socket, () => new PongSignal(), stop).ConfigureAwait(false);
                        continue;
                    }
                    if (answer.Closed || answer.Message is not null)
                        break;
                }
            }

            switch (answer.Message)
            {
                case HostWelcomeSignal welcome:
                    return await ServeAsync(socket, buffer, welcome, monitors, stop).ConfigureAwait(false);
                case HostRejectedSignal rejected:
                    _logger.LogWarning("The server rejected this host: {Reason} (at least {Minimum})",
                        rejected.Reason, rejected.Minimum);
                    Raise(Rejected, rejected);
                    return ConnectionOutcome.Rejected;
                default:
                    _logger.LogWarning("The server answered the hello with {Answer}; reconnecting",
                        answer.Closed ? $"a close ({answer.CloseStatus} {answer.CloseText})" : answer.Message?.Type);
                    return answer.Closed ? ConnectionOutcome.Refused : ConnectionOutcome.Failed;
            }
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            _logger.LogWarning("The signalling server at {Address} did not answer in time", _address);
            socket.Abort();
            return ConnectionOutcome.Failed;
        }
    }

    /// <summary>Holds the welcomed connection online until its receive loop ends.</summary>
    private async Task<ConnectionOutcome> ServeAsync(ClientWebSocket socket, byte[] buffer, HostWelcomeSignal welcome,
        IReadOnlyList<HostMonitor>? helloMonitors, CancellationToken stop)
    {
        // The rendezvous may be written as a udp:// address or as a bare host and port.
        var rendezvous = welcome.UdpEndpoint.StartsWith("udp://", StringComparison.OrdinalIgnoreCase)
            ? welcome.UdpEndpoint["udp://".Length..].TrimEnd('/')
            : welcome.UdpEndpoint;
        var udpEndPoint = await ResolveEndPointAsync(rendezvous, stop).ConfigureAwait(false);
        if (udpEndPoint is null)
            _logger.LogWarning("The server's rendezvous {Endpoint} cannot be used; offers come without one",
                welcome.UdpEndpoint);
        NoteServerClock(welcome.Now);
        SetOnline(socket, udpEndPoint, helloMonitors);
        try
        {
            _logger.LogInformation("Connected to the signalling server at {Address}", _address);
            if (welcome.PresenceId is { Length: > 0 } presence)
                Raise(PresenceReceived, presence);
            // Changes queued while offline, and monitors that changed since the hello, go out now.
            FlushTrustChangesInBackground();
            _ = SendMonitorsAsync(socket);
            await ReceiveLoopAsync(socket, buffer, udpEndPoint, stop).ConfigureAwait(false);
            return ConnectionOutcome.WasOnline;
        }
        catch (Exception exception) when (exception is WebSocketException or IOException)
        {
            _logger.LogWarning("The signalling connection was lost: {Error}", exception.Message);
            return ConnectionOutcome.WasOnline;
        }
        finally
        {
            SetOffline();
        }
    }

    /// <summary>
    /// Sends the message the callback builds, under the send gate, on the given socket; false when
    /// there is no socket, the callback builds nothing, or the send fails.
    /// </summary>
    private async Task<bool> SendAsync(ClientWebSocket? socket, Func<SignalingMessage?> message,
        CancellationToken cancellationToken)
    {
        if (socket is null)
            return false;
        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (message() is not { } built)
                return false;
            var bytes = SignalingJson.SerializeToUtf8Bytes(built);
            await socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, cancellationToken)
                .ConfigureAwait(false);
            // A monitor list the server now has is the one later changes are compared against.
            if (built is HostMonitorsSignal sent)
            {
                lock (_gate)
                {
                    if (_socket == socket)
                        _sentMonitors = sent.Monitors;
                }
            }
            return true;
        }
        catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            _logger.LogDebug("A signalling frame was not sent: {Error}", exception.Message);
            return false;
        }
        finally
        {
            _sendGate.Release();
        }
    }
}
