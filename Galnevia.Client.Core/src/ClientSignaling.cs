/*
 * Maintains one client connection to the server's signalling endpoint over a WebSocket.
 * ConnectAsync dials, sends a hello carrying the access token, and waits for a welcome or a
 * rejection before starting a background receive loop that reuses the handshake's buffer. After
 * that, callers write through SendAsync, which lets only one write run at a time. The loop reads
 * frames, completes the pending session requests and token renewals held in shared fields, answers
 * pings and yield questions, and raises events. The loop also sends a ping after a period of
 * silence and drops the connection after a longer one. When the loop ends, it records the reason
 * once, fails every waiter and raises Closed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;

using Galnevia.Crypto;
using Galnevia.Crypto.Tickets;
using Galnevia.Diagnostics;
using Galnevia.Protocol;
using Galnevia.Protocol.Signaling;

namespace Galnevia.Client.Core;

/// <summary>
/// The client's connection to the server's signalling endpoint: the <c>hello</c>/<c>welcome</c>
/// handshake, the server's announcements, and requests answered by correlation identifier.
///
/// A request is registered under its identifier before it is written, so the receive loop
/// can always complete it when the answer arrives. The receive loop runs on a task of its
/// own; it completes pending requests, answers pings and raises announcements from there.
/// </summary>
public sealed class ClientSignaling : IAsyncDisposable
{
    /// <summary>The largest frame the receive loop reads at once.</summary>
    private const int MaxFrameSize = 16 * 1024;

    /// <summary>
    /// Owned by this instance from construction; only DisposeAsync and the receive loop close or
    /// abort it.
    /// </summary>
    private readonly ClientWebSocket _socket;
    private readonly ClientSignalingOptions _options;
    /// <summary>
    /// Null when connected with a fixed token; requests then skip token renewal entirely and
    /// RefreshTokenAsync does nothing.
    /// </summary>
    private readonly IAccessTokenProvider? _tokens;

    /// <summary>
    /// The token the open socket vouches for. Guarded by <see cref="_tokenGate"/>.
    /// </summary>
    private string _socketToken;

    /// <summary>
    /// The renewal waiting on the server's answer, if any. Token answers carry no request
    /// identifier, so renewals are serialised by <see cref="_tokenGate"/>.
    /// </summary>
    private TaskCompletionSource<DateTimeOffset?>? _tokenAnswer;

    /// <summary>The current token's expiry, in UTC ticks; 0 while unanswered.</summary>
    private long _tokenExpiryTicks;

    /// <summary>
    /// Requests the server refused for an expired access token — those an access-token
    /// provider renewed and retried transparently.
    /// </summary>
    private int _expiredRequests;

    /// <summary>
    /// Cancelled only by DisposeAsync; its token ends the receive loop, which RunAsync reports as
    /// closed by the client.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Pending session requests keyed by their generated identifier. The receive loop completes or
    /// faults them, and RequestOnceAsync removes them whatever the outcome.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<SessionReadySignal>> _requests = new();
    /// <summary>
    /// Optional progress callbacks under the same identifiers, consulted when the server sends a
    /// SessionAskingSignal.
    /// </summary>
    private readonly ConcurrentDictionary<string, Action<SessionAskingSignal>> _asking = new();
    /// <summary>
    /// Held for the whole of a renewal, from choosing the token to the server's answer.
    /// </summary>
    private readonly SemaphoreSlim _tokenGate = new(1, 1);
    /// <summary>
    /// Stays completed until OpenAsync starts the loop after the welcome.
    /// </summary>
    private Task _loop = Task.CompletedTask;

    /// <summary>Non-null once the loop has gone away; says why.</summary>
    private volatile string? _closedBecause;

    /// <summary>Zero until disposed, then one.</summary>
    private int _disposed;

    /// <summary>
    /// Private, so every instance comes from OpenAsync after the handshake has succeeded and the
    /// relay endpoint has been resolved.
    /// </summary>
    private ClientSignaling(
        ClientWebSocket socket,
        Uri address,
        IPEndPoint udpEndPoint,
        ClientSignalingOptions options,
        IAccessTokenProvider? tokens,
        string? accessToken)
    {
        _socket = socket;
        Address = address;
        UdpEndPoint = udpEndPoint;
        _options = options;
        _tokens = tokens;
        _socketToken = accessToken;
    }

    /// <summary>
    /// Raised for a session the server has ended, whoever ended it. Raised on the receive loop.
    /// </summary>
    public event Action<SessionEndSignal>? SessionEnded;

    /// <summary>
    /// Raised when another client asks this one to give a session back. Answer with
    /// <see cref="AnswerYieldAsync"/>. With no handler attached, the session is yielded at once.
    /// </summary>
    public event Action<SessionYieldSignal>? YieldAsked;

    /// <summary>Raised once, when the connection goes away; the text says why.</summary>
    public event Action<string>? Closed;

    /// <summary>The address the connection opened.</summary>
    public Uri Address { get; }

    /// <summary>The relay's UDP endpoint, from the server's side of the handshake.</summary>
    public IPEndPoint UdpEndPoint { get; }

    /// <summary>Checks tickets under the rules the options carry.</summary>
    public TicketVerifier TicketVerifier => _options.TicketVerifier;

    /// <summary>
    /// The server's wall clock as measured at the handshake. Null when the welcome carried no time.
    /// </summary>
    public ServerClock? ServerClock { get; private init; }

    /// <summary>
    /// The server's wall clock now, in Unix seconds; the client's own clock where no server
    /// time is known.
    /// </summary>
    public long ServerNow => ServerClock?.Now ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>True while the connection can still be used.</summary>
    public bool IsConnected => _closedBecause is null && _socket.State == WebSocketState.Open;

    /// <summary>
    /// The current token's expiry as the server last announced it. Null until the
    /// server has announced one.
    /// </summary>
    public DateTimeOffset? TokenExpiresAt
    {
        get
        {
            // Interlocked.Read keeps the 64-bit read whole where a plain long read could tear,
            // matching the Interlocked.Exchange in SendTokenAsync. Zero means no expiry has been
            // announced yet.
            long ticks = Interlocked.Read(ref _tokenExpiryTicks);
            return ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
        }
    }

    /// <summary>Requests the server refused for an expired token, transparently renewed and retried.</summary>
    internal int ExpiredRequests => Volatile.Read(ref _expiredRequests);

    /// <summary>
    /// Opens the signalling connection with an access token and waits for the server to
    /// welcome this client.
    /// </summary>
    public static async Task<ClientSignaling> ConnectAsync(
        Uri serverUrl,
        string accessToken,
        IdentityPublicKey identityKey,
        string clientName,
        ClientSignalingOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(accessToken);
        // No provider is passed, so this connection can never renew its token and requests are
        // sent once.
        return await OpenAsync(serverUrl, accessToken, null, identityKey, clientName, options, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the signalling connection under an access-token provider, taking the token from it
    /// and routing the connection's later renewals back through it. One refused hello forces
    /// at most one renewal and one redial; an update requirement, or a provider with no other
    /// token, is the caller's to handle.
    /// </summary>
    public static async Task<ClientSignaling> ConnectAsync(
        Uri serverUrl,
        IAccessTokenProvider tokens,
        IdentityPublicKey identityKey,
        string clientName,
        ClientSignalingOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        // The provider's token goes into the hello; a refusal below gets one renewal.
        string token = await tokens.GetAccessTokenAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        try
        {
            return await OpenAsync(serverUrl, token, tokens, identityKey, clientName, options, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ClientSignalingException ex) when (ex.Refused && ex.UpdateRequired is null)
        {
            // A refusal that is not an update requirement: renew once and redial, so a
            // token the server rejected gets exactly one more try.
            string? renewed = await tokens.RenewAccessTokenAsync(token, cancellationToken)
                .ConfigureAwait(false);
            // A null or identical token means the provider has nothing new, so the original
            // refusal is rethrown rather than redialling with a token already refused.
            if (renewed is null || string.Equals(renewed, token, StringComparison.Ordinal))
            {
                throw;
            }

            // This second attempt is not guarded, so a second refusal reaches the caller.
            return await OpenAsync(serverUrl, renewed, tokens, identityKey, clientName, options, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Both public ConnectAsync overloads end here: dial, send the hello, read exactly one message
    /// as the answer, resolve the relay endpoint, and only then build the instance and start its
    /// loop. Any failure aborts and disposes the socket before the exception leaves, so a failed
    /// connect leaves nothing open.
    /// </summary>
    private static async Task<ClientSignaling> OpenAsync(
        Uri serverUrl,
        string accessToken,
        IAccessTokenProvider? tokens,
        IdentityPublicKey identityKey,
        string clientName,
        ClientSignalingOptions? options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(serverUrl);
        ArgumentException.ThrowIfNullOrEmpty(accessToken);
        ArgumentNullException.ThrowIfNull(identityKey);
        ArgumentException.ThrowIfNullOrEmpty(clientName);
        options ??= new ClientSignalingOptions();

        Uri address = ToWebSocketAddress(serverUrl);
        ClientWebSocket socket = new();

        // No transport-level keep-alive: connection health rides the protocol's own ping
        // under the receive loop's silence policy.
        socket.Options.KeepAliveInterval = Timeout.InfiniteTimeSpan;

        try
        {
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // ConnectTimeout covers only the socket connect; the hello's send uses the caller's
            // token, and the welcome wait has its own bound.
            linked.CancelAfter(options.ConnectTimeout);
            await socket.ConnectAsync(address, linked.Token).ConfigureAwait(false);

            ClientHelloSignal hello = new(
                accessToken,
                identityKey.ToBase64(),
                clientName,
                options.ThisDevice,
                ProductVersion.Of(typeof(ClientSignaling).Assembly));

            await socket.SendAsync(
                (ArraySegment<byte>)SignalingJson.SerializeToUtf8Bytes(hello),
                WebSocketMessageType.Text,
                endOfMessage: true,
                cancellationToken).ConfigureAwait(false);

            // This buffer is handed on to the receive loop, so the handshake and all later reads
            // share one MaxFrameSize allocation.
            byte[] buffer = new byte[MaxFrameSize];
            // WaitAsync bounds the wait without cancelling the read, which takes no token; on
            // timeout the catch below aborts the socket, which releases that read.
            Received received = await ReceiveAsync(socket, buffer)
                .WaitAsync(options.WelcomeTimeout, cancellationToken)
                .ConfigureAwait(false);

            // A rejection is turned into its exception by Rejected, which is where an update
            // requirement is recognised.
            if (received.Message is ClientRejectedSignal rejected)
            {
                throw Rejected(rejected);
            }

            // Anything other than a welcome counts as a refusal. This includes a non-text or
            // malformed message, which ReceiveAsync returns as an empty result. A close frame's
            // status and text go into the message, and only a PolicyViolation close sets the
            // policy-violation flag.
            if (received.Message is not ClientWelcomeSignal welcome)
            {
                throw new ClientSignalingException(
                    received.Closed
                        ? $"The server refused the connection: {received.CloseStatus} {received.CloseText}".TrimEnd()
                        : "The server did not answer the hello with a welcome.",
                    refused: received.CloseStatus == WebSocketCloseStatus.PolicyViolation);
            }

            // An endpoint that does not parse, or that does not give an IPv4 address, fails the
            // connect.
            IPEndPoint relay = await ResolveEndPointAsync(welcome.UdpEndpoint, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new ClientSignalingException(
                    $"The server announced a UDP endpoint that cannot be used: {welcome.UdpEndpoint}");

            // ServerClock is built only when the welcome carried a time; otherwise ServerNow falls
            // back to the local clock.
            ClientSignaling signaling = new(socket, address, relay, options, tokens, accessToken)
            {
                ServerClock = welcome.Now is long now ? new ServerClock(now, TimeProvider.System) : null,
            };

            // The loop starts only once the instance is complete, and runs on the thread pool
            // rather than on the caller's context.
            signaling._loop = Task.Run(() => signaling.RunAsync(buffer));

            return signaling;
        }
        catch (Exception ex)
        {
            // Abort, then Dispose, releases the socket whatever state the handshake reached.
            socket.Abort();
            socket.Dispose();

            switch (ex)
            {
                case ClientSignalingException:
                    throw;
                // A cancellation the caller did not request comes from the connect timeout, and a
                // TimeoutException comes from the welcome wait. Both are reported as no answer. A
                // caller's own cancellation falls to the default case and is rethrown as it is.
                case OperationCanceledException when !cancellationToken.IsCancellationRequested:
                case TimeoutException:
                    throw new ClientSignalingException($"The server at {address} did not answer in time.", false, ex);
                // Transport failures mean the server could not be reached; report them as such.
                case WebSocketException or IOException or SocketException or HttpRequestException:
                    throw new ClientSignalingException($"The server at {address} could not be reached: {ex.Message}", false, ex);
                default:
                    throw;
            }
        }
    }

    /// <summary>
    /// Only the exact reason update-required gets an UpdateRequirement with the server's minimum
    /// and latest versions. ConnectAsync's retry filter skips any exception that carries one. Every
    /// rejection is marked as a policy violation.
    /// </summary>
    private static ClientSignalingException Rejected(ClientRejectedSignal rejected)
    {
        if (!string.Equals(rejected.Reason, "update-required", StringComparison.Ordinal))
        {
            return new ClientSignalingException(
                "The server refused the connection: " + rejected.Reason,
                refused: true);
        }
        return new ClientSignalingException(
            "Galnevia needs an update: the server no longer lets this version in.",
            refused: true)
        {
            UpdateRequired = new UpdateRequirement(rejected.Minimum, rejected.Latest),
        };
    }

    /// <summary>
    /// Asks the server for a session with a device, and waits until it is ready to be joined.
    /// </summary>
    public Task<SessionReadySignal> RequestSessionAsync(string deviceId, CancellationToken cancellationToken = default) =>
        RequestSessionAsync(deviceId, null, cancellationToken);

    /// <summary>
    /// Without a provider, the request is sent once with the token the socket was opened with. With
    /// a provider, the token is first brought up to date. A refusal whose reason is exactly the
    /// expired-token text then triggers one forced renewal and one retry; any other refusal or
    /// failure propagates.
    /// </summary>
    public async Task<SessionReadySignal> RequestSessionAsync(
        string deviceId,
        Action<SessionAskingSignal>? asking,
        CancellationToken cancellationToken,
        string? purpose = null,
        string? sshKey = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(deviceId);

        if (_tokens is null)
        {
            return await RequestOnceAsync(deviceId, asking, purpose, sshKey, cancellationToken).ConfigureAwait(false);
        }

        // A token still valid for SessionTokenValidity, and identical to the socket's, costs no
        // round trip.
        await EnsureTokenAsync(renewRejected: false, cancellationToken).ConfigureAwait(false);
        try
        {
            return await RequestOnceAsync(deviceId, asking, purpose, sshKey, cancellationToken).ConfigureAwait(false);
        }
        catch (SessionRefusedException ex)
            when (string.Equals(ex.Reason, "The access token has expired.", StringComparison.Ordinal))
        {
            // Renewed and retried — at most once, so a server refusing both tokens
            // answers rather than looping. The refused request was never started, so
            // retrying it duplicates nothing.
            Interlocked.Increment(ref _expiredRequests);
            // A forced renewal replaces the refused token and fails outright if the provider has
            // no other.
            await EnsureTokenAsync(renewRejected: true, cancellationToken).ConfigureAwait(false);
            return await RequestOnceAsync(deviceId, asking, purpose, sshKey, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Makes sure the connection vouches for a valid token ahead of need. Does nothing
    /// without an access-token provider.
    /// </summary>
    public Task RefreshTokenAsync(CancellationToken cancellationToken = default) =>
        _tokens is null ? Task.CompletedTask : EnsureTokenAsync(renewRejected: false, cancellationToken);

    /// <summary>
    /// Makes sure the open connection vouches for a valid token, renewing it and
    /// sending a <see cref="TokenRefreshSignal"/> if not — and waits for the server's
    /// <see cref="TokenRefreshedSignal"/>, which is ack and the new expiry
    /// in one.
    /// </summary>
    private async Task EnsureTokenAsync(bool renewRejected, CancellationToken cancellationToken)
    {
        // The gate stays held across the provider call and the server's answer. A second caller
        // therefore waits, and then usually finds the token already current.
        await _tokenGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? dead = _closedBecause;
            if (dead is not null)
            {
                throw new ClientSignalingException($"The signalling connection is closed: {dead}");
            }

            // A forced renewal passes back the token the server refused so the provider can
            // replace it, and a null becomes a policy-violation failure. Otherwise
            // GetAccessTokenAsync is asked for a token good for SessionTokenValidity, which may be
            // the current one.
            string token = renewRejected
                ? await _tokens!.RenewAccessTokenAsync(_socketToken!, cancellationToken).ConfigureAwait(false)
                    ?? throw new ClientSignalingException("The server does not accept the access token and the sign-in has no other.", refused: true)
                : await _tokens!.GetAccessTokenAsync(_options.SessionTokenValidity, cancellationToken).ConfigureAwait(false);
            if (string.Equals(token, _socketToken, StringComparison.Ordinal))
            {
                return; // a concurrent request already renewed it
            }

            // If the send or the answer fails, the exception propagates and _socketToken keeps its
            // old value, so the next call tries again.
            await SendTokenAsync(token, cancellationToken).ConfigureAwait(false);
            _socketToken = token; // vouched only once the server has answered
        }
        finally
        {
            _tokenGate.Release();
        }
    }

    /// <summary>
    /// Publishes a fresh completion source in _tokenAnswer before sending. The receive loop
    /// completes it on a TokenRefreshedSignal, or faults it on a TokenRejectedSignal or when the
    /// connection is lost. The slot is cleared afterwards whatever happens.
    /// </summary>
    private async Task SendTokenAsync(string token, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps this method's continuation off the receive loop
        // when the loop completes the answer.
        TaskCompletionSource<DateTimeOffset?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

        // Observe a fault even when the wait below has already given up on the answer.
        _ = answer.Task.ContinueWith(static task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
        // Written before the send, because otherwise the server's answer could arrive while no one
        // is listening for it.
        Volatile.Write(ref _tokenAnswer, answer);
        try
        {
            // Checked after the slot is published: a loop that has ended either finds the slot and
            // faults it, or has already set the reason seen here.
            string? dead = _closedBecause;
            if (dead is not null)
            {
                throw new ClientSignalingException($"The signalling connection is closed: {dead}");
            }

            if (!await SendAsync(new TokenRefreshSignal(token), cancellationToken).ConfigureAwait(false))
            {
                throw new ClientSignalingException("The access token could not be sent: " + (_closedBecause ?? "not connected"));
            }

            DateTimeOffset? expires;
            try
            {
                // TokenRefreshTimeout bounds the wait; the caller's cancellation propagates as
                // OperationCanceledException.
                expires = await answer.Task
                    .WaitAsync(_options.TokenRefreshTimeout, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                throw new ClientSignalingException("The server did not answer the new access token in time.", false, ex);
            }

            // A null expiry leaves the previous expiry in place; otherwise its UTC ticks are
            // stored for TokenExpiresAt.
            if (expires is { } at)
            {
                Interlocked.Exchange(ref _tokenExpiryTicks, at.UtcTicks);
            }
        }
        finally
        {
            Volatile.Write(ref _tokenAnswer, null);
        }
    }

    private async Task<SessionReadySignal> RequestOnceAsync(
        string deviceId,
        Action<SessionAskingSignal>? asking,
        string? purpose,
        string? sshKey,
        CancellationToken cancellationToken)
    {
        // The N format gives 32 hex digits without hyphens. This identifier ties the server's
        // ready, failed and asking messages back to this call.
        string requestId = Guid.NewGuid().ToString("N");
        TaskCompletionSource<SessionReadySignal> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

        // Registered before the send, so an answer arriving at once still finds its waiter.
        _requests[requestId] = answer;
        if (asking is not null)
        {
            _asking[requestId] = asking;
        }

        try
        {
            // Checked after registering: if the loop ended before registration, its sweep of
            // _requests may have missed this entry, so this check catches that case.
            string? dead = _closedBecause;
            if (dead is not null)
            {
                throw new ClientSignalingException($"The signalling connection is closed: {dead}");
            }

            // SendAsync reports failure as false rather than throwing, so a closed or broken
            // socket becomes a ClientSignalingException here.
            if (!await SendAsync(new SessionRequestSignal(deviceId, requestId, purpose, sshKey), cancellationToken).ConfigureAwait(false))
            {
                throw new ClientSignalingException("The session request could not be sent: " + (_closedBecause ?? "not connected"));
            }
            // The user says when; the control connection only holds the answer
            // pending, so no timeout is imposed on a human at a console.
            return await answer.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Removal in finally covers success, refusal, loss and caller cancellation, so neither
            // dictionary keeps stale entries.
            _requests.TryRemove(requestId, out _);
            _asking.TryRemove(requestId, out _);
        }
    }

    /// <summary>Asks the server to end a session. The answer is <see cref="SessionEnded"/>, whoever sent this.</summary>
    public Task<bool> EndSessionAsync(SessionId sessionId, string? reason = null, CancellationToken cancellationToken = default) =>
        SendAsync(new SessionEndSignal(sessionId, reason), cancellationToken);

    /// <summary>Answers a <see cref="YieldAsked"/> question.</summary>
    public Task<bool> AnswerYieldAsync(SessionId sessionId, bool yield, CancellationToken cancellationToken = default) =>
        SendAsync(new SessionYieldAnswerSignal(sessionId, yield), cancellationToken);

    /// <summary>
    /// Idempotent through the exchange on _disposed; only the first call cancels the loop and
    /// closes the socket.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // The loop's delay is linked to _stop, so cancelling ends the loop at its next wait even
        // though the pending read takes no token.
        _stop.Cancel();

        // A clean close where the peer is still there, bounded so a dead peer cannot
        // hold disposal.
        if (_socket.State == WebSocketState.Open)
        {
            using CancellationTokenSource bound = new(TimeSpan.FromSeconds(2));
            try
            {
                // CloseOutputAsync sends the close frame without waiting for the server's reply.
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, bound.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException or ObjectDisposedException or InvalidOperationException)
            {
                // A close that fails or times out falls back to the abort.
                _socket.Abort();
            }
        }

        // The close frame does not wait for the server's reply, so the socket is released here
        // and the pending read ends with it.
        _socket.Abort();
        _socket.Dispose();

        // The gates are disposed last; a later SendAsync gets ObjectDisposedException from its
        // wait and returns false.
        _sendGate.Dispose();
        _tokenGate.Dispose();
    }

    /// <summary>
    /// Maps the server address onto the signalling path, keeping any prefix the
    /// address already carries — there is no reason to assume the server sits at the
    /// root of its address.
    /// </summary>
    private static Uri ToWebSocketAddress(Uri serverUrl)
    {
        // Only absolute http or https addresses are accepted; a ws or wss address given directly
        // is refused.
        if (!serverUrl.IsAbsoluteUri || (serverUrl.Scheme != Uri.UriSchemeHttp && serverUrl.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("The server address must be an absolute http or https address.", nameof(serverUrl));
        }

        UriBuilder builder = new(serverUrl)
        {
            Scheme = serverUrl.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Path = serverUrl.AbsolutePath.TrimEnd('/') + "/ws/client",
            Query = string.Empty,
            Fragment = string.Empty,
        };

        return builder.Uri;
    }

    /// <summary>
    /// Every way the loop can end leads to the same cleanup: a returned reason, cancellation by
    /// DisposeAsync, or an unexpected exception.
    /// </summary>
    private async Task RunAsync(byte[] buffer)
    {
        string reason;
        try
        {
            reason = await ReceiveLoopAsync(buffer, _stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            reason = "closed by the client";
        }
        catch (Exception ex)
        {
            reason = "connection lost: " + ex.Message;
        }

        // _closedBecause is written only here, and first records whether this call set it, so
        // Closed is raised at most once.
        bool first = _closedBecause is null;
        _closedBecause ??= reason;

        // Release anything still waiting, with the reason it is being released for,
        // so no caller is left pending behind a connection that will never answer.
        foreach (TaskCompletionSource<SessionReadySignal> pending in _requests.Values)
        {
            // TrySetException leaves requests that were already answered or cancelled as they are.
            pending.TrySetException(new ClientSignalingException("The signalling connection was lost: " + reason));
        }

        // And a token renewal waiting on its answer, which is not among the requests.
        Volatile.Read(ref _tokenAnswer)?.TrySetException(new ClientSignalingException($"The signalling connection was lost: {reason}"));

        if (first)
        {
            Raise(Closed, reason);
        }
    }

    /// <summary>
    /// Reads frames until the connection ends, keeping the connection alive under its silence
    /// policy, and returns the reason. Handlers are raised on this loop, so a handler that
    /// blocks stops this connection's announcements being read for the length of that block.
    ///
    /// <b>Silence policy:</b> after <see cref="ClientSignalingOptions.PingAfterSilence"/>
    /// without any frame, a ping is sent; any inbound frame resets the clock. After
    /// <see cref="ClientSignalingOptions.DropAfterSilence"/> with nothing heard, the connection is
    /// judged dead and dropped: a silent NAT path, a suspended machine, or a cable pulled without a
    /// FIN — none of which reliably look like a disconnect otherwise.
    /// </summary>
    private async Task<string> ReceiveLoopAsync(byte[] buffer, CancellationToken stop)
    {
        // heard marks the last inbound frame; probing is true between sending a ping and hearing
        // anything back.
        long heard = Stopwatch.GetTimestamp();
        bool probing = false;
        // The read outlives iterations: a window that ends without a frame leaves the same read
        // pending rather than starting a second one on the socket.
        Task<Received>? reading = null;

        while (true)
        {
            reading ??= ReceiveAsync(_socket, buffer);

            TimeSpan elapsed = Stopwatch.GetElapsedTime(heard);
            // Example: with PingAfterSilence at 20 s and DropAfterSilence at 40 s, 15 s of silence
            // leaves 5 s to wait. At 20 s a ping is sent and probing starts. The drop deadline is
            // then 40 s measured from the same last frame, so 20 s more.
            TimeSpan remaining = (probing ? _options.DropAfterSilence : _options.PingAfterSilence) - elapsed;

            if (remaining > TimeSpan.Zero)
            {
                using var window = CancellationTokenSource.CreateLinkedTokenSource(stop);
                // The read is raced against a delay for the rest of the window; the delay is
                // cancellable through stop, so disposal also wakes this wait.
                if (await Task.WhenAny(reading, Task.Delay(remaining, window.Token)).ConfigureAwait(false) != reading)
                {
                    window.Cancel();
                    // A delay ended by stop leaves here as OperationCanceledException. An ordinary
                    // timeout goes round again and reaches the branches below with no time
                    // remaining.
                    stop.ThrowIfCancellationRequested();
                    continue;
                }

                // The read won, so the still-pending delay is cancelled and its timer released.
                window.Cancel();
            }
            else if (!reading.IsCompleted)
            {
                // No usable frame within the window (or none at all yet).
                if (probing)
                {
                    // The probe got nothing: the path is dead. Abort to release the pending
                    // read, and observe its failure.
                    _socket.Abort();
                    await ObserveAsync(reading).ConfigureAwait(false);

                    // The reason reports the whole silence, measured from the last frame heard.
                    return $"the server was silent for {elapsed.TotalSeconds:0} s";
                }

                // Silence: test the path before deciding the peer is gone. A send that finds
                // nothing open ends the loop through the read instead.
                probing = true;
                // The ping's result is not checked; if it fails, probing stays set and the drop
                // deadline applies next.
                await SendAsync(new PingSignal(), stop).ConfigureAwait(false);

                continue;
            }

            // Any completed read counts as hearing from the server, even an empty result from a
            // non-text or malformed message.
            Received received = await reading.ConfigureAwait(false);
            reading = null;
            heard = Stopwatch.GetTimestamp();
            probing = false;

            if (received.Closed)
            {
                // A close the server started is answered with a close of our own within two
                // seconds; failures are ignored because the connection is ending anyway.
                if (_socket.State == WebSocketState.CloseReceived)
                {
                    try
                    {
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None)
                        .WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is WebSocketException or TimeoutException or IOException or ObjectDisposedException or InvalidOperationException)
                    {
                    }
                }

                // The text is trimmed for when the server sent a status but no description.
                return $"the server closed the connection: {received.CloseStatus} {received.CloseText}".TrimEnd();
            }
            else
            {
                // A message type not listed here, and the empty result, are ignored, and the loop
                // reads on.
                switch (received.Message)
                {
                    case PingSignal:
                        // Answered so the server's own silence policy sees this side alive.
                        await SendAsync(new PongSignal(), stop).ConfigureAwait(false);
                        break;
                    case SessionReadySignal ready:
                        // An answer whose identifier is no longer registered is dropped, because
                        // its caller has cancelled or already returned.
                        if (_requests.TryGetValue(ready.RequestId, out TaskCompletionSource<SessionReadySignal>? waiting))
                        {
                            waiting.TrySetResult(ready);
                        }
                        break;
                    case SessionFailedSignal failed:
                        if (_requests.TryGetValue(failed.RequestId, out TaskCompletionSource<SessionReadySignal>? rejected))
                        {
                            // The server's reason becomes the exception's Reason, which
                            // RequestSessionAsync compares exactly against the expired-token text.
                            rejected.TrySetException(new SessionRefusedException(failed.Reason));
                        }
                        break;
                    case SessionAskingSignal asking:
                        if (_asking.TryGetValue(asking.RequestId, out Action<SessionAskingSignal>? notify))
                        {
                            // Negative seconds from the server are clamped to zero; the with
                            // expression leaves the rest of the signal unchanged.
                            Raise(notify, asking with { Seconds = Math.Max(0, asking.Seconds), });
                        }
                        break;
                    case SessionYieldSignal yield:
                        // With no handler to ask, the session is yielded at once; otherwise the
                        // handler answers through AnswerYieldAsync.
                        if (YieldAsked is null)
                        {
                            await SendAsync(new SessionYieldAnswerSignal(yield.SessionId, true), stop).ConfigureAwait(false);
                        }
                        else
                        {
                            Raise(YieldAsked, yield);
                        }

                        break;
                    case SessionEndSignal end:
                        Raise(SessionEnded, end);
                        break;
                    case TokenRefreshedSignal refreshed:
                        // The server's answer to a token renewal, carrying the new token's expiry.
                        Volatile.Read(ref _tokenAnswer)?.TrySetResult(refreshed.ExpiresAt);
                        break;
                    // The waiting renewal is faulted, so EnsureTokenAsync leaves _socketToken
                    // unchanged.
                    case TokenRejectedSignal rejectedToken:
                        // The renewal waiting on this answer learns why the token was refused.
                        Volatile.Read(ref _tokenAnswer)?.TrySetException(
                            new ClientSignalingException($"The server did not accept the new access token: {rejectedToken.Reason}", refused: true));
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Reads one whole message into the buffer, looping over fragments until EndOfMessage. It
    /// returns a close result for a close frame and a parsed message for a text message that fits.
    /// For anything unusable it returns the default Received, with no message and not closed.
    /// </summary>
    private static async Task<Received> ReceiveAsync(ClientWebSocket socket, byte[] buffer)
    {
        int length = 0;
        bool usable = true;
        ValueWebSocketReceiveResult result;
        do
        {
            // While the message is usable, each fragment is appended after the bytes already read.
            // Once it is unusable, later fragments overwrite the buffer from its start and are
            // thrown away.
            Memory<byte> rest = usable ? buffer.AsMemory(length) : buffer.AsMemory();
            // No cancellation token: the read ends only with a message, a close, or Abort, which
            // is how both the handshake timeout and the silence policy release it.
            result = await socket.ReceiveAsync(rest, CancellationToken.None)
                .ConfigureAwait(false);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                return new Received(Message: null, Closed: true, socket.CloseStatus, socket.CloseStatusDescription);
            }

            // A frame that is not text: its bytes still have to be read through to the
            // message's end, but the connection itself is healthy, and carries straight
            // on with the next message — which is what the empty result lets the caller do.
            if (result.MessageType != WebSocketMessageType.Text)
            {
                usable = false;
            }

            if (usable)
            {
                // Example: with the 16384-byte buffer, a 20000-byte text message fills it with
                // EndOfMessage false. It is marked unusable, and the remaining 3616 bytes are
                // drained and dropped.
                length += result.Count;

                // A message that outgrew the buffer cannot be parsed; the rest of it is
                // read into the buffer again and dropped.
                if (length == buffer.Length && !result.EndOfMessage)
                {
                    usable = false;
                }
            }
        }
        while (!result.EndOfMessage);

        if (!usable)
        {
            // The loop treats this as a frame heard, and otherwise ignores it.
            return default;
        }

        try
        {
            // Only the bytes actually received, from 0 to length, are parsed.
            return new Received(SignalingJson.Deserialize(buffer.AsMemory(0, length)), Closed: false, null, null);
        }
        catch (SignalingFormatException)
        {
            // One bad message is not the whole connection.
            return default;
        }
    }

    /// <summary>
    /// The outcome of one read: a parsed message, a close with the server's status and text, or
    /// neither.
    /// </summary>
    private readonly record struct Received(
        SignalingMessage? Message,
        bool Closed,
        WebSocketCloseStatus? CloseStatus,
        string? CloseText);

    /// <summary>
    /// Awaits a task only to consume its exception, so the read failed by Abort is not left
    /// unobserved.
    /// </summary>
    private static async Task ObserveAsync(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Writes are serialised: a reply raised from the handler competes with the
    /// connection's own writes, and two concurrent <c>SendAsync</c> calls on the same
    /// socket are not allowed.
    /// </summary>
    private async Task<bool> SendAsync(SignalingMessage message, CancellationToken cancellationToken)
    {
        // Once the loop has ended, sends are refused at once without waiting for the gate.
        if (_closedBecause is not null)
        {
            return false;
        }

        try
        {
            // The caller's cancellation still throws OperationCanceledException here; only
            // disposal of the gate becomes false.
            await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            return false;
        }

        try
        {
            // Rechecked under the gate, because the socket may have closed while this call waited.
            if (_socket.State != WebSocketState.Open)
            {
                return false;
            }

            // Each message goes out as one complete text message of serialised JSON.
            await _socket.SendAsync(
                (ArraySegment<byte>)SignalingJson.SerializeToUtf8Bytes(message),
                WebSocketMessageType.Text,
                endOfMessage: true,
                cancellationToken).ConfigureAwait(false);

            return true;
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException or InvalidOperationException)
        {
            // Transport failures become false; callers that need a reason read _closedBecause.
            return false;
        }
        finally
        {
            // Reached only after the gate was acquired, because a failed wait has already returned
            // above.
            _sendGate.Release();
        }
    }

    /// <summary>Runs each handler separately, so one throwing cannot silence the others.</summary>
    private static void Raise<T>(Action<T>? handlers, T argument)
    {
        if (handlers is null)
        {
            return;
        }

        // GetInvocationList yields each subscribed handler in subscription order. A handler's
        // exception is swallowed so the next handler still runs and the receive loop keeps going.
        foreach (Action<T> handler in handlers.GetInvocationList().Cast<Action<T>>())
        {
            try
            {
                handler(argument);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Turns the welcome's UDP endpoint text into an IPv4 endpoint, or null when it cannot be used.
    /// </summary>
    private static async Task<IPEndPoint?> ResolveEndPointAsync(string text, CancellationToken cancellationToken)
    {
        // An address literal with a nonzero port is used only if it is IPv4; an IPv6 literal gives
        // null.
        if (IPEndPoint.TryParse(text, out IPEndPoint? endPoint) && endPoint.Port != 0)
        {
            return endPoint.AddressFamily == AddressFamily.InterNetwork ? endPoint : null;
        }

        // A host name rather than an address literal: resolve it here, where the caller is
        // waiting anyway.
        int separator = text.LastIndexOf(':');
        // The port follows the last colon, so name:3478 splits into name and 3478. A missing host,
        // an unparsable port, or port zero gives null.
        if (separator <= 0
            || !ushort.TryParse(text.AsSpan(separator + 1), out ushort port)
            || port == 0)
        {
            return null;
        }

        try
        {
            // Only IPv4 addresses are requested, and the first one returned is used.
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(
                text[..separator],
                AddressFamily.InterNetwork,
                cancellationToken).ConfigureAwait(false);

            return addresses.Length > 0 ? new IPEndPoint(addresses[0], port) : null;
        }
        catch (SocketException)
        {
            // A name that does not resolve gives null, which OpenAsync reports as an unusable
            // endpoint.
            return null;
        }
    }
}
