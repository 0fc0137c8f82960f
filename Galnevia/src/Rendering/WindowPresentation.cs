/*
 * Ties each uploaded frame to the draw that shows it. Uploaded stores the frame's size, number,
 * change, presentation and publish time. Finished, called after a draw, reports them only when the
 * draw was presented and the window is visible. A size is reported only when it differs from the
 * last shown size, and a frame number of 0 skips NoteShown. After Reset, Finished does nothing
 * until the next Uploaded.
 */
using System.Diagnostics;
using Galnevia.Client.Core;

namespace Galnevia.Client.Rendering;

/// <summary>Counts a picture only after its own window has shown it.</summary>
internal sealed class WindowPresentation(FrameMailbox mailbox,
    Action<Size> reportSize)
{
    private readonly FrameMailbox _mailbox = mailbox;
    private readonly Action<Size> _reportSize = reportSize;
    private Size _shown;
    private Size _pending;
    private long _number;
    private ushort _change;
    private PresentedFrame? _presentation;
    private long _published;

    public void Reset()
    {
        _number = 0;
        _pending = Size.Empty;
    }

    public void Uploaded(in FrameLease lease)
    {
        _pending = new Size(lease.MonitorWidth, lease.MonitorHeight);
        _number = lease.TrackPresentation ? lease.Number : 0;
        _change = lease.Change;
        _presentation = lease.Presentation;
        _published = lease.PublishedTimestamp;
    }

    public void Finished(DrawEnd result, bool visible)
    {
        var watched = result == DrawEnd.Presented && visible;
        // Watched is updated on every draw, including failed or hidden ones, before the early
        // return.
        _mailbox.Watched = watched;
        if (!watched || _pending.IsEmpty)
        {
            return;
        }
        if (_pending != _shown)
        {
            _reportSize(_pending);
            _shown = _pending;
        }
        if (_number != 0)
        {
            _mailbox.NoteShown(_number, _change, _published,
                Stopwatch.GetTimestamp(), _presentation);
        }
    }
}
