/*
 * Connects to a local named pipe and exchanges newline-delimited JSON with the supervisor. Every
 * outgoing message, from heartbeats and logs to keyboard requests, goes through one bounded
 * channel that a single write loop drains, so callers never touch the pipe directly. A read loop
 * parses incoming lines and turns them into stop requests, session events or replies to pending
 * keyboard requests, which are matched by request id under a lock. StartAsync must run once before
 * keyboard requests can succeed. DisposeAsync fails pending keyboard requests, cancels the loops
 * and waits for them to end.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Galnevia.Host.Core;
using Galnevia.Host.Runtime;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime.Supervisor;

/// <summary>
/// The host's side of the supervisor pipe: one JSON message per line in each direction.
/// </summary>
public sealed class NamedPipeSupervisorLink : ISupervisorLink, IAsyncDisposable
{
    /// <summary>The default interval between heartbeats.</summary>
    public static readonly TimeSpan DefaultHeartbeatInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>The longest line accepted from the supervisor; longer lines are ignored.</summary>
    private const int MaxLineLength = 16 * 1024;
    /// <summary>
    /// Caps how many keyboard requests can wait for a reply at once; any request beyond that is
    /// answered busy and never sent.
    /// </summary>
    private const int MaxKeyboardRequests = 16;
    /// <summary>
    /// Shared by the write loop's GetBytes and the read loop's StreamReader, and it has no byte
    /// order mark preamble.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    private readonly string _pipeName;
    private readonly TimeSpan _heartbeatInterval;
    private readonly TimeSpan _connectTimeout;
    private readonly TimeSpan _keyboardInstallTimeout;
    private readonly TimeSpan _keyboardReleaseTimeout;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Holds at most 256 queued lines. Writers use TryWrite, so a line offered while the queue is
    /// full or after it is completed is dropped.
    /// </summary>
    private readonly Channel<string> _outgoing =
        Channel.CreateBounded<string>(new BoundedChannelOptions(256) { SingleReader = true });
    /// <summary>
    /// Guards _pipe, _keyboardConnected, _lastKeyboardRequest and _keyboardRequests, so
    /// registering, answering and failing keyboard requests cannot interleave.
    /// </summary>
    private readonly Lock _keyboardGate = new();
    private readonly Dictionary<uint, KeyboardRequest> _keyboardRequests = new();
    private NamedPipeClientStream? _pipe;
    private uint _lastKeyboardRequest;
    /// <summary>
    /// True only between a successful connect and the first link loss or dispose; keyboard requests
    /// are refused while it is false.
    /// </summary>
    private bool _keyboardConnected;
    /// <summary>
    /// The three loops combined, awaited by DisposeAsync; it stays completed if the loops never
    /// started.
    /// </summary>
    private Task _tasks = Task.CompletedTask;
    private int _started;
    private int _disposed;
    /// <summary>
    /// Nonzero once StopRequested has fired or the link was disposed, so the event fires at most
    /// once.
    /// </summary>
    private int _stopRaised;

    public NamedPipeSupervisorLink(string pipeName, TimeSpan? heartbeatInterval = null,
        TimeSpan? connectTimeout = null, ILogger<NamedPipeSupervisorLink>? logger = null,
        TimeSpan? keyboardInstallTimeout = null,
        TimeSpan? keyboardReleaseTimeout = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(pipeName);

        _pipeName = pipeName;
        _heartbeatInterval = heartbeatInterval ?? DefaultHeartbeatInterval;
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(_heartbeatInterval, TimeSpan.Zero,
            nameof(heartbeatInterval));
        _connectTimeout = connectTimeout ?? TimeSpan.FromSeconds(5);
        _keyboardInstallTimeout = keyboardInstallTimeout ?? TimeSpan.FromSeconds(10);
        _keyboardReleaseTimeout = keyboardReleaseTimeout ?? TimeSpan.FromSeconds(5);
        // Each keyboard timeout must be positive and no longer than its default: install up to 10
        // s, release up to 5 s.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(
            _keyboardInstallTimeout, TimeSpan.Zero, nameof(keyboardInstallTimeout));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            _keyboardInstallTimeout, TimeSpan.FromSeconds(10), nameof(keyboardInstallTimeout));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(
            _keyboardReleaseTimeout, TimeSpan.Zero, nameof(keyboardReleaseTimeout));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            _keyboardReleaseTimeout, TimeSpan.FromSeconds(5), nameof(keyboardReleaseTimeout));
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<NamedPipeSupervisorLink>.Instance;
    }

    public event Action<SupervisorSessionEvent>? SessionEvent;
    public event Action<SupervisorStopReason>? StopRequested;

    public async Task StartAsync(Func<HostSessionState> state,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        // The exchange makes a second call fail even while the first is still connecting or after
        // it failed, so a link is never restarted.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            throw new InvalidOperationException("The link was already started.");
        }

        var pipe = new NamedPipeClientStream(".", _pipeName,
            PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(_connectTimeout, cancellationToken)
                .ConfigureAwait(false);
            using (_keyboardGate.EnterScope())
            {
                // Checked again under the lock because DisposeAsync may have run during the
                // connect; if it did, the catch below disposes the pipe and no loops start.
                ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
                _pipe = pipe;
                _keyboardConnected = true;
                // The loops receive the connected pipe and the state callback directly, and
                // Task.Run keeps their synchronous first steps off the caller.
                _tasks = Task.WhenAll(Task.Run(() => WriteLoopAsync(pipe)),
                    Task.Run(() => ReadLoopAsync(pipe)),
                    Task.Run(() => HeartbeatLoopAsync(state)));
            }
        }
        catch
        {
            // A failed or cancelled connect, or a dispose during it, releases the pipe and
            // rethrows, while _started stays 1.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// No reply is awaited, and if the queue is full the request is lost without notice.
    /// </summary>
    public void RequestSas() => _outgoing.Writer.TryWrite("{\"t\":\"sas\"}");

    public void RequestUpdate() => _outgoing.Writer.TryWrite("{\"t\":\"update\"}");

    public Task<KeyboardInstallResult> InstallKeyboardLayoutAsync(
        ReadOnlyMemory<byte> table, CancellationToken cancellationToken)
    {
        // Only tables of 1 to 1024 bytes are sent; anything else fails at once with invalid-table
        // and nothing is queued.
        if (table.Length is < 1 or > 1024)
        {
            return Task.FromResult(new KeyboardInstallResult(false, null, "invalid-table"));
        }
        return SendKeyboardRequestAsync("kbd-installed",
            id => KeyboardControlProtocol.FormatInstall(id, table.Span),
            _keyboardInstallTimeout, cancellationToken);
    }

    public async Task<bool> ReleaseKeyboardLayoutAsync(
        string klid, CancellationToken cancellationToken)
    {
        // The layout id is lowercased first so that the form that is validated is the form that is
        // sent. A null id returns false.
        if (klid?.ToLowerInvariant() is not { } canonical)
        {
            return false;
        }
        if (!KeyboardControlProtocol.IsReleaseKlid(canonical))
        {
            return false;
        }
        var result = await SendKeyboardRequestAsync("kbd-released",
            id => KeyboardControlProtocol.FormatRelease(id, canonical),
            _keyboardReleaseTimeout, cancellationToken).ConfigureAwait(false);
        // Only the success flag is kept, so a timeout, a cancellation, a lost link or busy all
        // come back as false.
        return result.Ok;
    }

    public void ReportPresence(string id)
    {
        // Only a GUID written as 32 hex digits without hyphens is accepted, and it is written back
        // out from the parsed value, so only hex digits reach the JSON text.
        if (Guid.TryParseExact(id, "N", out var parsed))
        {
            _outgoing.Writer.TryWrite($"{{\"t\":\"presence\",\"id\":\"{parsed:N}\"}}");
        }
    }

    public void SendPulse(StreamerPulse pulse)
        => _outgoing.Writer.TryWrite(pulse.ToLine());

    public void SendLog(string level, string message)
    {
        // The serializer escapes the level and message, and null inputs become empty strings.
        _outgoing.Writer.TryWrite(JsonSerializer.Serialize(
            new LogLine("log", level ?? string.Empty, message ?? string.Empty)));
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call does the work; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        // Dispose is a deliberate local close, not a lost link.
        Interlocked.Exchange(ref _stopRaised, 1);
        CloseKeyboardRequests();
        // Cancelling ends the heartbeat wait and the loops' pending reads and writes, and
        // completing the writer makes later TryWrite calls fail.
        _stop.Cancel();
        _outgoing.Writer.TryComplete();
        if (_pipe is { } pipe)
        {
            // A loop still blocked on the pipe may end with an IOException or
            // ObjectDisposedException, but RaiseStop then finds _stopRaised set and does not fire.
            await pipe.DisposeAsync().ConfigureAwait(false);
        }
        try
        {
            await _tasks.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Supervisor link loops ended with: {Error}", ex.Message);
        }
        _stop.Dispose();
    }

    private async Task<KeyboardInstallResult> SendKeyboardRequestAsync(
        string responseType, Func<uint, string> format, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        KeyboardRequest request;
        uint id;
        using (_keyboardGate.EnterScope())
        {
            // Before start, after link loss or dispose, or when the caller has already cancelled,
            // the request is refused without queueing anything.
            if (!_keyboardConnected || cancellationToken.IsCancellationRequested)
            {
                return KeyboardInstallResult.Unavailable;
            }
            if (_keyboardRequests.Count == MaxKeyboardRequests)
            {
                return new KeyboardInstallResult(false, null, "busy");
            }
            // Ids run from 1 to uint.MaxValue and wrap to 1, never 0, skipping any id still
            // pending. For example, after 4294967295 the next id is 1, or 2 if 1 is still waiting.
            do
            {
                _lastKeyboardRequest = _lastKeyboardRequest == uint.MaxValue
                    ? 1
                    : _lastKeyboardRequest + 1;
                id = _lastKeyboardRequest;
            } while (_keyboardRequests.ContainsKey(id));
            request = new(responseType);
            // Queueing happens while the lock is held, so the read loop cannot look up the id
            // before Add registers it. A full or completed channel makes the request Unavailable
            // without registering it.
            if (!_outgoing.Writer.TryWrite(format(id)))
            {
                return KeyboardInstallResult.Unavailable;
            }
            _keyboardRequests.Add(id, request);
        }

        try
        {
            // The wait is bounded by the per-kind timeout and by the caller's token. The reply is
            // set by HandleKeyboardReply or CloseKeyboardRequests.
            return await request.Reply.Task.WaitAsync(timeout, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            // The host stops waiting; a late reply finds no request and is dropped.
            return KeyboardInstallResult.Unavailable;
        }
        finally
        {
            using (_keyboardGate.EnterScope())
            {
                // The entry is removed only if it still belongs to this request, since a reply or
                // a close may already have removed the id and a newer request may have reused it.
                if (_keyboardRequests.TryGetValue(id, out var current)
                    && ReferenceEquals(current, request))
                {
                    _keyboardRequests.Remove(id);
                }
            }
        }
    }

    /// <summary>
    /// Fails every pending request with Unavailable and blocks new ones; it runs on dispose and on
    /// every link loss.
    /// </summary>
    private void CloseKeyboardRequests()
    {
        using (_keyboardGate.EnterScope())
        {
            _keyboardConnected = false;
            foreach (var request in _keyboardRequests.Values)
            {
                request.Reply.TrySetResult(KeyboardInstallResult.Unavailable);
            }
            _keyboardRequests.Clear();
        }
    }

    private async Task HeartbeatLoopAsync(Func<HostSessionState> state)
    {
        using var timer = new PeriodicTimer(_heartbeatInterval);
        try
        {
            // The first heartbeat is sent at once, then one per tick until _stop is cancelled.
            do
            {
                HostSessionState current;
                try
                {
                    current = state();
                }
                catch (Exception ex)
                {
                    // Drop the tick and log rather than kill the loop.
                    _logger.LogWarning(ex, "The state for the heartbeat could not be read");
                    // In a do-while, continue still goes to the tick wait, so a throwing callback
                    // skips only that beat.
                    continue;
                }
                _outgoing.Writer.TryWrite($"{{\"t\":\"hb\",\"state\":\"{current}\"}}");
            }
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task WriteLoopAsync(NamedPipeClientStream pipe)
    {
        try
        {
            await foreach (var line in _outgoing.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                // The newline is the only framing, one message per line.
                await pipe.WriteAsync(Utf8.GetBytes(line + "\n"), _stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // A write failure counts as a lost link, which also fails pending keyboard requests.
            RaiseStop(SupervisorStopReason.LinkLost, ex.Message);
        }
    }

    private async Task ReadLoopAsync(NamedPipeClientStream pipe)
    {
        try
        {
            // leaveOpen leaves the pipe open when the reader is disposed; DisposeAsync disposes
            // it.
            using var reader = new StreamReader(pipe, Utf8, detectEncodingFromByteOrderMarks: false,
                bufferSize: 4096, leaveOpen: true);
            while (!_stop.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false);
                if (line is null)
                {
                    // End of stream means the supervisor closed its end.
                    RaiseStop(SupervisorStopReason.LinkLost, "the supervisor closed the pipe");
                    return;
                }
                // Empty lines and lines over 16384 characters are skipped without parsing.
                if (line.Length is <= 0 or > MaxLineLength)
                {
                    continue;
                }
                // Handle runs on the read loop, so slow event handlers delay reading the next
                // line.
                Handle(line);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            RaiseStop(SupervisorStopReason.LinkLost, ex.Message);
        }
    }

    private void Handle(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // Anything other than an object with a string t is ignored, and unknown t values fall
            // through the switch.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("t", out var typeElement)
                || typeElement.ValueKind != JsonValueKind.String)
            {
                return;
            }
            switch (typeElement.GetString())
            {
                case "stop":
                    RaiseStop(SupervisorStopReason.Requested, "stop message");
                    break;
                case "session":
                    if (!root.TryGetProperty("event", out var eventElement)
                        || eventElement.ValueKind != JsonValueKind.String
                        || ParseKind(eventElement.GetString()) is not { } kind)
                    {
                        break;
                    }
                    // sessionId is optional; a missing value, a non-number or a value outside the
                    // int range becomes -1.
                    var id = root.TryGetProperty("sessionId", out var idElement)
                             && idElement.ValueKind == JsonValueKind.Number
                             && idElement.TryGetInt32(out var parsedId)
                        ? parsedId
                        : -1;
                    RaiseSessionEvent(new SupervisorSessionEvent(kind, id));
                    break;
                case "kbd-installed" or "kbd-released":
                    // The reply kind is passed on so it can be checked against what the pending
                    // request expects.
                    HandleKeyboardReply(typeElement.GetString()!, root);
                    break;
            }
        }
        catch (JsonException ex)
        {
            // Malformed JSON is logged and dropped, and the read loop carries on.
            _logger.LogWarning("Dropping a malformed line from the supervisor: {Error}", ex.Message);
        }
    }

    private void HandleKeyboardReply(string type, JsonElement root)
    {
        // Replies without a readable request id or reply body are dropped.
        if (!KeyboardControlProtocol.TryReadRequest(root, out var requestId)
            || KeyboardControlProtocol.ReadReply(root) is not { } result)
        {
            return;
        }
        using (_keyboardGate.EnterScope())
        {
            // A reply of the wrong kind leaves the request pending. A match is removed before
            // completion, so the waiter's finally finds nothing left to remove.
            if (_keyboardRequests.TryGetValue(requestId, out var request)
                && request.ResponseType == type)
            {
                _keyboardRequests.Remove(requestId);
                request.Reply.TrySetResult(result);
            }
        }
    }

    /// <summary>
    /// Unknown or null names give null, so Handle drops that session message.
    /// </summary>
    private static SupervisorSessionEventKind? ParseKind(string? name) => name switch
    {
        "lock" => SupervisorSessionEventKind.Lock,
        "unlock" => SupervisorSessionEventKind.Unlock,
        "console-connect" => SupervisorSessionEventKind.ConsoleConnect,
        "console-disconnect" => SupervisorSessionEventKind.ConsoleDisconnect,
        "logon" => SupervisorSessionEventKind.Logon,
        "logoff" => SupervisorSessionEventKind.Logoff,
        _ => null
    };

    private void RaiseSessionEvent(SupervisorSessionEvent ev)
    {
        try
        {
            // Handler exceptions are logged so that they cannot end the read loop.
            SessionEvent?.Invoke(ev);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A session event handler failed");
        }
    }

    private void RaiseStop(SupervisorStopReason reason, string detail)
    {
        // A lost link fails keyboard requests even when a stop was already raised, while a
        // requested stop leaves them pending.
        if (reason == SupervisorStopReason.LinkLost)
        {
            CloseKeyboardRequests();
        }
        // Only the first caller among the two loops, a stop message and dispose gets past this
        // check.
        if (Interlocked.Exchange(ref _stopRaised, 1) != 0)
        {
            return;
        }
        _logger.LogInformation("Supervisor link: stop ({Reason}: {Detail})", reason, detail);
        try
        {
            StopRequested?.Invoke(reason);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A stop handler failed");
        }
    }

    /// <summary>
    /// Serialized with the keys t, level and message.
    /// </summary>
    private sealed record LogLine(
        [property: JsonPropertyName("t")] string T,
        [property: JsonPropertyName("level")] string Level,
        [property: JsonPropertyName("message")] string Message);

    /// <summary>
    /// A pending keyboard request: the reply type it accepts and the completion its caller awaits.
    /// </summary>
    private sealed class KeyboardRequest
    {
        public KeyboardRequest(string responseType)
        {
            ResponseType = responseType;
            // Continuations run asynchronously, so completing the reply inside _keyboardGate never
            // runs the awaiting caller inline on the read loop.
            Reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public string ResponseType { get; }
        public TaskCompletionSource<KeyboardInstallResult> Reply { get; }
    }
}
