/*
 * Keeps this PC's clipboard in step with the client of whichever session currently sends Input.
 * SyncOf creates a ClipboardSync per session on first use; each one sends through a Port and
 * raises Received, which comes back to OnReceived. A local change goes only to the current
 * session, and only if it still accepts input and its client keeps the clipboard. Content a client
 * sends is put on the local clipboard only if it came from that same current session. _gate guards
 * the session map and _disposed; syncs are always disposed outside the lock.
 */
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Galnevia.Transport.Clipboard;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime.Clipboard;

/// <summary>
/// The clipboard over the Session connection, one <see cref="ClipboardSync"/> per connected client.
/// </summary>
/// <remarks>
/// What this PC puts in its clipboard goes to the client that is currently sending Input to it; what that
/// client sends is put in this PC's clipboard.
/// </remarks>
public sealed class ClipboardService : IClipboardHandler, IAsyncDisposable
{
    private readonly IClipboardLink _link;
    private readonly ISystemClipboard _clipboard;
    private readonly Func<SessionId?> _currentSession;
    private readonly Func<SessionId, bool> _acceptsInput;
    private readonly ClipboardSyncOptions? _options;
    private readonly ILogger _logger;

    /// <summary>
    /// Guards _sessions and _disposed, since the message loop and the clipboard's change event call
    /// in from different threads.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<SessionId, ClipboardSync> _sessions = [];
    private bool _disposed;

    /// <param name="link">Where offers and data go.</param>
    /// <param name="clipboard">This PC's clipboard.</param>
    /// <param name="currentSession">The session that may send Input to this PC, or <see langword="null"/> for none.</param>
    /// <param name="acceptsInput">Whether a session may still send Input to this PC, so a session that has ended is not sent to.</param>
    /// <param name="options">What may be sent and how long to wait; <see langword="null"/> for the defaults.</param>
    /// <param name="logger">Optional logger.</param>
    public ClipboardService(
        IClipboardLink link,
        ISystemClipboard clipboard,
        Func<SessionId?> currentSession,
        Func<SessionId, bool> acceptsInput,
        ClipboardSyncOptions? options = null,
        ILogger<ClipboardService>? logger = null)
    {
        _link = link ?? throw new ArgumentNullException(nameof(link));
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        _currentSession = currentSession ?? throw new ArgumentNullException(nameof(currentSession));
        _acceptsInput = acceptsInput ?? throw new ArgumentNullException(nameof(acceptsInput));
        _options = options;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<ClipboardService>.Instance;

        // The only subscription to the local clipboard; DisposeAsync removes it.
        _clipboard.Changed += OnLocalChange;
    }

    /// <summary>The counters for one session, all zero when it has never sent anything.</summary>
    public ClipboardStatistics StatisticsOf(SessionId sessionId)
    {
        // Only looks up, never creates a sync, unlike SyncOf.
        lock (_gate)
            return _sessions.TryGetValue(sessionId, out ClipboardSync? sync) ? sync.Statistics : default;
    }

    /// <inheritdoc/>
    public void OnClipboardData(SessionId sessionId, in ClipboardDataHeader header, ReadOnlySpan<byte> payload)
    {
        // The first data from a session creates its sync. After disposal SyncOf returns null and
        // the data is dropped.
        SyncOf(sessionId)?.OnData(in header, payload);
    }

    /// <inheritdoc/>
    public void OnDelivered(SessionId sessionId, object tag)
    {
        // Looks up without creating, so a delivery for an unknown or closed session is ignored.
        // The sync is called outside the lock.
        ClipboardSync? sync;
        lock (_gate)
            _sessions.TryGetValue(sessionId, out sync);

        sync?.OnDelivered(tag);
    }

    /// <inheritdoc/>
    public void OnConnectionClosed(SessionId sessionId)
    {
        ClipboardSync? sync;
        ClipboardStatistics statistics;
        lock (_gate)
        {
            // Removal under the lock means a second close for the same session returns here. A
            // later message from the session would create a fresh sync through SyncOf.
            if (!_sessions.Remove(sessionId, out sync))
                return;
        }

        statistics = sync.Statistics;
        _logger.LogInformation(
            "Session {SessionId}: clipboard: {Sent} clips to the client ({BytesSent} bytes), " +
            "{Received} from it ({BytesReceived} bytes), {Dropped} dropped",
            sessionId, statistics.ClipsSent, statistics.BytesSent, statistics.ClipsReceived, statistics.BytesReceived, statistics.ClipsDropped);

        // The disposal is not awaited, so the caller returns at once.
        _ = sync.DisposeAsync().AsTask();
    }

    /// <summary>Stop. Clipboard data that arrives afterwards is dropped.</summary>
    public async ValueTask DisposeAsync()
    {
        // Copies and clears the map under the lock, then disposes each sync without holding _gate.
        // A second call returns early.
        ClipboardSync[] sessions;
        lock (_gate)
        {
            if (_disposed)
                return;

            _disposed = true;
            sessions = [.. _sessions.Values];
            _sessions.Clear();
        }

        _clipboard.Changed -= OnLocalChange;

        foreach (ClipboardSync sync in sessions)
            await sync.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Raised by the local clipboard. Exceptions are logged here so they never reach whatever
    /// raised the event.
    /// </summary>
    private void OnLocalChange(ClipboardContent content)
    {
        try
        {
            // The change is sent only if there is a current session, that session still accepts
            // input, and its client asks for this PC's clipboard.
            if (_currentSession() is not { } sessionId
                || !_acceptsInput(sessionId)
                || !_link.ClientKeepsClipboard(sessionId))
            {
                return;
            }

            // May create the session's sync here; it returns null once the service is disposed.
            if (SyncOf(sessionId) is { } sync)
            {
                _logger.LogDebug("Session {SessionId}: clipboard: {What} goes to the client", sessionId, Describe(content));
                sync.Send(content);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The clipboard of this PC could not be sent");
        }
    }

    /// <summary>
    /// The current session is read again when content arrives, so content from a session that lost
    /// control in the meantime is dropped.
    /// </summary>
    private void OnReceived(SessionId sessionId, ClipboardContent content)
    {
        // Only the session that sends Input to this PC may set its clipboard.
        if (_currentSession() is not { } current || current != sessionId || !_acceptsInput(sessionId))
        {
            _logger.LogDebug("Session {SessionId}: clipboard: {What} from the client is dropped, the session is not active", sessionId, Describe(content));
            return;
        }

        _logger.LogDebug("Session {SessionId}: clipboard: {What} from the client", sessionId, Describe(content));
        _clipboard.Put(content);
    }

    private ClipboardSync? SyncOf(SessionId sessionId)
    {
        lock (_gate)
        {
            if (_disposed)
                return null;

            if (!_sessions.TryGetValue(sessionId, out ClipboardSync? sync))
            {
                // The Port checks acceptsInput on every send, so a session that can no longer send
                // Input is no longer sent to.
                sync = new ClipboardSync(new Port(_link, sessionId, _acceptsInput), _options);
                sync.Trace = line => _logger.LogDebug("Session {SessionId}: {Line}", sessionId, line);
                // The handler captures sessionId, so OnReceived knows which session the content
                // came from.
                sync.Received += content => OnReceived(sessionId, content);
                _sessions[sessionId] = sync;
            }

            return sync;
        }
    }

    /// <summary>
    /// What is in a clip, as the words a trace line is usually read for.
    /// </summary>
    private static string Describe(ClipboardContent content) => content switch
    {
        { IsEmpty: true } => "nothing",
        { Text: { } text, Image: { IsEmpty: true } } => $"text of {text.Length} characters",
        { Text: null } => $"a picture of {content.Image.Length} bytes",
        _ => $"text of {content.Text!.Length} characters and a picture of {content.Image.Length} bytes",
    };

    /// <inheritdoc/>
    void IClipboardHandler.OnClipboardData(SessionId sessionId, in ClipboardDataHeader header, ReadOnlySpan<byte> payload)
        => OnClipboardData(sessionId, in header, payload);

    /// <summary>What the protocol object offers, given a connection and keeping to which session is allowed to send.</summary>
    private sealed class Port(IClipboardLink link, SessionId sessionId, Func<SessionId, bool> acceptsInput) : IClipboardPort
    {
        /// <summary>
        /// The link is not called at all once the session no longer accepts input.
        /// </summary>
        public bool SendData(ReadOnlySpan<byte> message, object tag)
            => acceptsInput(sessionId) && link.SendClipboardData(sessionId, message, tag);
    }
}
