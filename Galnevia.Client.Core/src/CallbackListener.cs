/*
 * Listens on one loopback port for the identity service's redirect at the end of a browser
 * sign-in. The first request that carries a code or an error with this sign-in's state settles the
 * waiting sign-in, and its browser tab is answered once the sign-in knows whether it succeeded;
 * anything else is answered at once and changes nothing. A pasted callback address (ICallbackPaste)
 * goes through the same judgement as a request.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Galnevia.Client.Core;

/// <summary>The loopback end of one sign-in's redirect.</summary>
internal sealed class CallbackListener : IAsyncDisposable
{
    private const int MaxRequestBytes = 16 * 1024;
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan OutcomeTimeout = TimeSpan.FromSeconds(60);

    private readonly TcpListener _listener;
    private readonly string _state;
    private readonly CancellationTokenSource _stop = new();
    private readonly TaskCompletionSource<LoopbackCallback> _callback =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Task _accepting;

    private CallbackListener(TcpListener listener, int port, string state)
    {
        _listener = listener;
        _state = state;
        RedirectUri = new Uri($"http://127.0.0.1:{port}/");
        _accepting = Task.Run(AcceptAsync);
    }

    /// <summary>Where the identity service sends the browser back to.</summary>
    public Uri RedirectUri { get; }

    /// <summary>Completes with the first callback of this sign-in.</summary>
    public Task<LoopbackCallback> Callback => _callback.Task;

    /// <summary>Listens on the first of <paramref name="ports"/> that is free, or returns null.</summary>
    public static CallbackListener? Open(IReadOnlyList<int> ports, string state)
    {
        foreach (var port in ports)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
                return new CallbackListener(listener, port, state);
            }
            catch (SocketException)
            {
                listener.Dispose();
            }
        }
        return null;
    }

    /// <summary>Judges an address as a callback of this sign-in and, when it is one, takes it.</summary>
    public CallbackVerdict Take(Uri address, out LoopbackCallback? callback)
    {
        callback = null;
        if (!address.IsAbsoluteUri || !address.IsLoopback || address.Port != RedirectUri.Port
            || !string.Equals(address.AbsolutePath, RedirectUri.AbsolutePath, StringComparison.Ordinal))
        {
            return CallbackVerdict.NotACallback;
        }

        var query = Query(address);
        var code = query.GetValueOrDefault("code");
        var error = query.GetValueOrDefault("error");
        if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(error))
            return CallbackVerdict.NotACallback;
        if (!string.Equals(query.GetValueOrDefault("state"), _state, StringComparison.Ordinal))
            return CallbackVerdict.NotThisSignIn;

        var taken = new LoopbackCallback(code, error, query.GetValueOrDefault("error_description"));
        if (!_callback.TrySetResult(taken))
            return CallbackVerdict.AlreadyAnswered;
        callback = taken;
        return CallbackVerdict.Taken;
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }
            _ = Task.Run(() => AnswerAsync(client));
        }
    }

    private async Task AnswerAsync(TcpClient client)
    {
        using (client)
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
        {
            timeout.CancelAfter(RequestTimeout);
            try
            {
                var stream = client.GetStream();
                var target = await ReadTargetAsync(stream, timeout.Token).ConfigureAwait(false);
                int status;
                string page;
                if (target is null || !Uri.TryCreate(RedirectUri, target, out var address))
                {
                    (status, page) = (400, "This is not a sign-in callback.");
                }
                else
                {
                    switch (Take(address, out var callback))
                    {
                        case CallbackVerdict.Taken:
                            // The tab is answered once the sign-in knows how it ended.
                            var succeeded = await callback!.Outcome.WaitAsync(OutcomeTimeout)
                                .ConfigureAwait(false);
                            (status, page) = succeeded
                                ? (200, "You are signed in to Galnevia. You can close this window.")
                                : (200, "The sign-in to Galnevia did not complete. You can close this window and try again.");
                            break;
                        case CallbackVerdict.AlreadyAnswered:
                            (status, page) = (409, "This sign-in has already been answered.");
                            break;
                        case CallbackVerdict.NotThisSignIn:
                            (status, page) = (400, "This callback belongs to another sign-in.");
                            break;
                        default:
                            (status, page) = (404, "This is not a sign-in callback.");
                            break;
                    }
                }
                await WritePageAsync(stream, status, page, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException
                or TimeoutException or ObjectDisposedException)
            {
                // A browser that went away, or a sign-in that ended, needs no answer.
            }
        }
    }

    /// <summary>The request target of a GET, or null for anything else.</summary>
    private static async Task<string?> ReadTargetAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[MaxRequestBytes];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false);
            if (read == 0)
                break;
            length += read;
            if (buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8) >= 0)
                break;
        }

        var head = Encoding.ASCII.GetString(buffer, 0, length);
        var lineEnd = head.IndexOf("\r\n", StringComparison.Ordinal);
        var parts = (lineEnd < 0 ? head : head[..lineEnd]).Split(' ');
        return parts.Length == 3 && parts[0] == "GET" && parts[1].StartsWith('/') ? parts[1] : null;
    }

    private static async Task WritePageAsync(Stream stream, int status, string text, CancellationToken cancellationToken)
    {
        var body = Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Galnevia</title></head><body><p>"
            + WebUtility.HtmlEncode(text) + "</p></body></html>");
        var reason = status switch { 200 => "OK", 404 => "Not Found", 409 => "Conflict", _ => "Bad Request" };
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {reason}\r\nContent-Type: text/html; charset=utf-8\r\n"
            + $"Content-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static Dictionary<string, string> Query(Uri address)
    {
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in address.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var at = pair.IndexOf('=');
            var key = Uri.UnescapeDataString((at < 0 ? pair : pair[..at]).Replace('+', ' '));
            // The first value of a repeated key stands.
            query.TryAdd(key, at < 0 ? string.Empty : Uri.UnescapeDataString(pair[(at + 1)..].Replace('+', ' ')));
        }
        return query;
    }

    public async ValueTask DisposeAsync()
    {
        // A callback the sign-in left unanswered is answered as not completed.
        if (_callback.Task.IsCompletedSuccessfully)
            _callback.Task.Result.Respond(false);
        _stop.Cancel();
        _listener.Stop();
        _callback.TrySetCanceled();
        try { await _accepting.ConfigureAwait(false); } catch (Exception) { }
        _listener.Dispose();
    }
}
