/*
 * Hands each incoming frame to a per-display mailbox, creating that mailbox on first use, and
 * answers diagnostics queries from the mailboxes. One lock guards the display-to-mailbox map and
 * the disposed flag, and every lookup takes it. Query methods never create a mailbox, so a display
 * with no frames yet reads as null. StartSession and RestoreSession are meant as a pair: the
 * totals returned by the first are passed back to the second. Dispose empties the map, so later
 * frames are dropped and later queries return null.
 */
using System.Linq;
using Galnevia.Client.Core;
using Galnevia.Client.Rendering;

namespace Galnevia.Client.Sessions;

/// <summary>
/// Routes received frames to the mailbox of the display they belong to, and owns those mailboxes: a
/// display's mailbox is created the first time it is asked for, and all of them are disposed with the router.
/// </summary>
internal sealed class FrameRouter : IFrameSink, IDisposable
{
    /// <summary>
    /// Guards both _mailboxes and _disposed, so a lookup can never see a half-added mailbox or one
    /// that is being disposed.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<byte, FrameMailbox> _mailboxes = new();
    private bool _disposed;

    /// <summary>The frame item for a display, creating it if the first frame has not arrived yet. Stable for the session.</summary>
    public FrameMailbox MailboxOf(byte monitorId)
    {
        lock (_gate)
        {
            // After Dispose this throws, and OnFrame catches that exception and drops the frame.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_mailboxes.TryGetValue(monitorId, out FrameMailbox? mailbox))
            {
                // Later calls with the same id return this same instance until the router is
                // disposed, so callers may keep the reference.
                mailbox = new FrameMailbox();
                _mailboxes[monitorId] = mailbox;
            }
            return mailbox;
        }
    }

    /// <inheritdoc />
    public void OnFrame(in RemoteFrame frame)
    {
        try
        {
            FrameMailbox mailbox = MailboxOf(frame.MonitorId);
            // This is set outside the lock, and each frame overwrites the flag left by the
            // previous frame for the same display.
            mailbox.ShowAtOnce = frame.ShowAtOnce;
            mailbox.Publish(frame.Picture, frame.MonitorWidth, frame.MonitorHeight, frame.Change,
                // The frame's presentation epoch and frame id identify it as the newest presented frame.
                new PresentedFrame(frame.PresentationEpoch, frame.FrameId));
        }
        catch (Exception ex) when (ex is ObjectDisposedException or ArgumentException or InvalidOperationException)
        {
            // Teardown race; a stale frame pushed during it has nowhere to go.
        }
    }

    /// <summary>The newest presented frame's identity for a display, or <see langword="null"/> when the
    /// display is unknown.</summary>
    public PresentedFrame? LastPresentedFrame(byte monitorId)
    {
        lock (_gate)
        {
            // TryGetValue is used here instead of MailboxOf so that a query never creates a
            // mailbox.
            return _mailboxes.TryGetValue(monitorId, out FrameMailbox? mailbox) ? mailbox.LastPresentedFrame : null;
        }
    }

    /// <summary>A display's watched frames shown so far (see <see cref="FrameMailbox.Shown"/>).
    /// <see langword="null"/> when the display is unknown, or never watched.</summary>
    public long? FramesShown(byte monitorId)
    {
        lock (_gate)
        {
            // A mailbox that exists but was never watched still returns null, the same result as
            // an unknown display.
            return _mailboxes.TryGetValue(monitorId, out FrameMailbox? mailbox) && mailbox.Watched
                ? mailbox.Shown
                : null;
        }
    }

    /// <summary>Presentation statistics for the display; <see langword="null"/> when the display is unknown.</summary>
    public FramePresentationStatistics? Presentation(byte monitorId)
    {
        lock (_gate)
        {
            return _mailboxes.TryGetValue(monitorId, out FrameMailbox? mailbox) ? mailbox.Presentation() : null;
        }
    }

    /// <summary>Changed/unchanged tally for frames shown on the display; <see langword="null"/> when the
    /// display is unknown.</summary>
    public ChangeTallySnapshot? ShownChanges(byte monitorId)
    {
        lock (_gate)
        {
            return _mailboxes.TryGetValue(monitorId, out FrameMailbox? mailbox) ? mailbox.ShownChanges() : null;
        }
    }

    /// <summary>The newest video-processing timings for the display; <see langword="null"/> when the display is unknown.</summary>
    public VideoProcessingSnapshot? VideoProcessing(byte monitorId)
    {
        lock (_gate)
        {
            return _mailboxes.TryGetValue(monitorId, out FrameMailbox? mailbox) ? mailbox.VideoProcessing : null;
        }
    }

    /// <summary>
    /// Starts a connection session across every mailbox. The returned dictionary is the previous
    /// session's per-mailbox totals, which <see cref="RestoreSession"/> puts back.
    /// </summary>
    public Dictionary<byte, FrameMailbox.PresentationTotals> StartSession()
    {
        lock (_gate)
        {
            var previous = new Dictionary<byte, FrameMailbox.PresentationTotals>(_mailboxes.Count);
            foreach ((byte monitorId, FrameMailbox mailbox) in _mailboxes)
            {
                previous[monitorId] = mailbox.StartSession();
            }
            return previous;
        }
    }

    /// <summary>Restores totals captured by <see cref="StartSession"/>.</summary>
    public void RestoreSession(Dictionary<byte, FrameMailbox.PresentationTotals> previous)
    {
        lock (_gate)
        {
            foreach ((byte monitorId, FrameMailbox mailbox) in _mailboxes)
            {
                // A display whose mailbox was created after StartSession has no entry in previous,
                // so it gets the default value of PresentationTotals.
                mailbox.RestoreSession(previous.GetValueOrDefault(monitorId));
            }
        }
    }

    /// <summary>
    /// Joins every stream's presentation statistics and sanitized video-processing timings onto the
    /// received diagnostics.
    /// </summary>
    public RemoteSessionStatistics WithPresentation(RemoteSessionStatistics statistics) =>
        statistics with
        {
            Streams = statistics.Streams
                .Select(stream => stream with
                {
                    Presentation = Presentation(stream.StreamId),
                    VideoProcessing = VideoProcessing(stream.StreamId)?.Sanitized()
                })
                .ToArray()
        };

    /// <inheritdoc />
    public void Dispose()
    {
        FrameMailbox[] mailboxes;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // The mailboxes are copied and the map is cleared under the lock, and they are
            // disposed only after the lock is released. A repeated Dispose returns early at the
            // flag check above.
            mailboxes = [.. _mailboxes.Values];
            _mailboxes.Clear();
        }
        foreach (FrameMailbox mailbox in mailboxes)
        {
            mailbox.Dispose();
        }
    }
}
