/*
 * Keeps the local clipboard and a remote session's clipboard in step. A local change is stored in
 * one waiting slot under _gate. Flush then pushes that slot, and Flush runs after each local
 * change and again each time the session reports Active. Remote content goes straight onto the
 * local clipboard and empties the slot. Shared fields change only under _gate, while calls into
 * the session and clipboard happen outside it.
 */
using Galnevia.Protocol.Session;
using Galnevia.Transport.Clipboard;

namespace Galnevia.Client.Core;

/// <summary>
/// Keeps the clipboards on the two sides the same. A copy made here is sent
/// while the session is active. A copy that arrives from the other side is put
/// on this clipboard and replaces anything still waiting to go out.
/// </summary>
public sealed class ClipboardBridge : IDisposable
{
    private readonly IClipboardSession _session;
    private readonly ISystemClipboard _clipboard;
    /// <summary>
    /// Holds at most one copy: a newer local copy overwrites an older one, so only the latest
    /// reaches the other side.
    /// </summary>
    private ClipboardContent? _waiting;
    private bool _disposed;
    private readonly Lock _gate = new();
    /// <summary>
    /// Stays true until the first local change or remote arrival, so only that first local read is
    /// checked for being empty.
    /// </summary>
    private bool _first = true;

    public ClipboardBridge(IClipboardSession session, ISystemClipboard clipboard)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));

        _clipboard.Changed += OnCopiedHere;
        _session.ClipboardReceived += OnCopiedThere;
        _session.StateChanged += OnStateChanged;
        // Called after the handlers are attached, so any Changed event it raises reaches
        // OnCopiedHere while _first is still set.
        _clipboard.Refresh();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Setting the flag under the lock makes a second Dispose return early and makes every
            // handler that runs later return early too.
            _disposed = true;
            _waiting = null;
        }

        _clipboard.Changed -= OnCopiedHere;
        _session.ClipboardReceived -= OnCopiedThere;
        _session.StateChanged -= OnStateChanged;
    }

    private void OnCopiedHere(ClipboardContent content)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            var first = _first;
            _first = false;
            if (first && content.IsEmpty)
            {
                // An empty first read is not a copy made here, so nothing is sent for it.
                return;
            }

            _waiting = content;
        }

        Flush();
    }

    private void OnCopiedThere(ClipboardContent content)
    {
        // The copy from there is the newest. Anything still waiting to go out is an
        // older copy, so it is dropped.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _waiting = null;
            // A remote copy also ends the first-read case, so a later empty local read is treated
            // as a real copy.
            _first = false;
        }

        _clipboard.Put(content);
    }

    private void OnStateChanged(RemoteSessionStateChange change)
    {
        // Only the Active state triggers a flush; other states leave the waiting copy in place.
        if (change.State == RemoteSessionState.Active)
        {
            Flush();
        }
    }

    private void Flush()
    {
        ClipboardContent content;
        lock (_gate)
        {
            // When any check fails, the copy stays in _waiting until the next local copy or Active
            // state change.
            if (_disposed || _waiting is null || _session.State != RemoteSessionState.Active || !_session.ClipboardInStep)
            {
                return;
            }

            // The slot is emptied before sending, so a Flush running at the same time finds
            // nothing and can't send the same copy again.
            content = _waiting;
            _waiting = null;
        }

        if (!_session.SendClipboard(content))
        {
            // The send failed. The copy is kept for a later flush unless a newer copy
            // is already waiting.
            lock (_gate)
            {
                _waiting ??= content;
            }
        }
    }
}
