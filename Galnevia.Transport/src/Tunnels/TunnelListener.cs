/*
 * Start binds a TCP listener, and the constructor immediately launches an accept loop on the
 * thread pool. Each accepted client is counted and handed to its own OpenAsync task. That task
 * asks the multiplexer for a tunnel of the configured kind to Host:Port over the client's stream,
 * then counts and reports Opened or Refused according to the reply's status. The accept loop, the
 * open tasks and readers of the counters run concurrently, which is why the counters are changed
 * with Interlocked and read with Volatile. DisposeAsync cancels the shared stopping token, stops
 * the listener and waits a bounded time for the loop to end.
 */
using System.Net;
using System.Net.Sockets;
using Galnevia.Protocol.Session;

namespace Galnevia.Transport.Tunnels;

/// <param name="Kind">What happened.</param>
/// <param name="From">
/// The local connection the event belongs to - the caller's address on
/// <see cref="TunnelListenerEventKind.Accepted"/>, often enough the only thing
/// that distinguishes two connections' events from one another.
/// </param>
/// <param name="Answer">
/// The answer as the remote end gave it, on <see cref="TunnelListenerEventKind.Opened"/>
/// and <see cref="TunnelListenerEventKind.Refused"/>; <c>null</c> on
/// <see cref="TunnelListenerEventKind.Accepted"/>, which precedes one.
/// </param>
public sealed record TunnelListenerEvent(TunnelListenerEventKind Kind, IPEndPoint From, TunnelOpenedMessage? Answer);

/// <summary>
/// A TCP listener that opens one outbound tunnel per accepted local
/// connection through a <see cref="TunnelMultiplexer"/>.
/// </summary>
public sealed class TunnelListener : IAsyncDisposable
{
    private readonly TunnelMultiplexer _tunnels;
    private readonly TcpListener _listener;
    private readonly Task _accepting;
    /// <summary>
    /// Written from many open tasks at once, so they are only ever touched through Interlocked and
    /// Volatile.
    /// </summary>
    private int _accepted, _opened, _refused;
    /// <summary>
    /// Shared by the accept loop and every pending open; cancelling it ends both.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();

    private TunnelListener(TunnelMultiplexer tunnels, TcpListener listener, TunnelKind kind, string host, ushort port)
    {
        _tunnels = tunnels;
        _listener = listener;
        Kind = kind;
        Host = host;
        Port = port;
        // Read from the started listener, so binding port 0 still yields the actual port the OS
        // chose.
        LocalEndPoint = (IPEndPoint)listener.LocalEndpoint;
        // Placed last so every field is set before the loop can read one; the loop is already
        // running when Start returns.
        _accepting = Task.Run(AcceptLoopAsync);
    }

    /// <summary>The endpoint the listener is bound to - a port of this process's, never the remote end's side of anything.</summary>
    public IPEndPoint LocalEndPoint { get; }

    /// <summary>Which forward each accepted connection asks for.</summary>
    public TunnelKind Kind { get; }

    /// <summary>What each accepted connection names as its target.</summary>
    public string Host { get; }

    /// <summary><see cref="Host"/>'s port.</summary>
    public ushort Port { get; }

    /// <summary>Connections accepted.</summary>
    public int Accepted => Volatile.Read(in _accepted);

    /// <summary>Tunnels the remote end opened.</summary>
    public int Opened => Volatile.Read(in _opened);

    /// <summary>Connections the remote end refused.</summary>
    public int Refused => Volatile.Read(in _refused);

    /// <summary>
    /// Raised once per event. Subscribe before the first connection can
    /// arrive - a later subscriber misses what came before.
    /// </summary>
    public Action<TunnelListenerEvent>? Event { get; set; }

    /// <summary>
    /// Binds <paramref name="local"/> and begins accepting.
    /// </summary>
    public static TunnelListener Start(TunnelMultiplexer tunnels, IPEndPoint local, TunnelKind kind,
        string host = "", ushort port = 0)
    {
        ArgumentNullException.ThrowIfNull(tunnels);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(host);

        var listener = new TcpListener(local);
        // Started before construction, so a bind failure throws out of Start and no accept loop is
        // ever created.
        listener.Start();
        return new TunnelListener(tunnels, listener, kind, host, port);
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        // Closing the multiplexer itself is left to its own owner.
        _stopping.Cancel();
        // Stopping closes the listening socket, which also ends an accept that is still pending.
        _listener.Stop();
        try
        {
            await _accepting.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // An accept loop that does not end in time, or ends faulted, does not
            // hold up disposal.
        }

        _stopping.Dispose();
    }

    // Accepted connections are opened concurrently: each open is its own
    // request/reply, and the multiplexer serves any number of them at once.
    private async Task AcceptLoopAsync()
    {
        // Checked once per accepted connection; a pending accept is ended by the token or by the
        // listener's Stop.
        while (!_stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stopping.Token).ConfigureAwait(false);
            }
            catch (Exception) when (_stopping.IsCancellationRequested)
            {
                // This filter runs before the SocketException catch, so any error raised while
                // stopping, including one caused by Stop itself, ends the loop instead of
                // retrying.
                break;
            }
            catch (SocketException)
            {
                // One failed accept does not take the listener down.
                continue;
            }

            client.NoDelay = true;
            Interlocked.Increment(ref _accepted);
            // The open runs on its own task so that a slow remote reply never delays the next
            // accept; OpenAsync handles its own failures.
            _ = Task.Run(() => OpenAsync(client));
        }
    }

    private async Task OpenAsync(TcpClient client)
    {
        // RemoteEndPoint can be missing or of another type, so IPAddress.None with port 0 stands
        // in and every event still carries a From.
        var from = client.Client.RemoteEndPoint as IPEndPoint ?? new IPEndPoint(IPAddress.None, 0);
        Raise(new TunnelListenerEvent(TunnelListenerEventKind.Accepted, from, null));
        TunnelOpenedMessage reply;
        try
        {
            // Pending opens are cancelled through the stopping token when the listener is
            // disposed.
            reply = await _tunnels.OpenAsync(Kind, Host, Port, client.GetStream(),
                default, _stopping.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The remote end is gone or cancelled; the connection is simply shut.
            client.Dispose();
            // A failed open increments no counter, so Accepted can exceed Opened plus Refused.
            return;
        }

        // Every status other than Open is counted and reported as refused.
        if (reply.Status == TunnelOpenStatus.Open)
        {
            Interlocked.Increment(ref _opened);
            Raise(new TunnelListenerEvent(TunnelListenerEventKind.Opened, from, reply));
        }
        else
        {
            Interlocked.Increment(ref _refused);
            Raise(new TunnelListenerEvent(TunnelListenerEventKind.Refused, from, reply));
        }
    }

    // A throwing observer is its own problem: it is the listener's caller's
    // callback, not part of the negotiation whose outcome it is told about.
    private void Raise(TunnelListenerEvent e)
    {
        try
        {
            // The handler runs on whichever open task raised it, so handlers for different
            // connections can run concurrently.
            Event?.Invoke(e);
        }
        catch (Exception)
        {
        }
    }
}
