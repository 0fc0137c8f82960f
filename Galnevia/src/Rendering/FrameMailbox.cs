/*
 * Hands decoded monitor pictures from the decoder to the renderer through three reusable slots. A
 * publisher fills a slot that is neither the newest nor the leased one, copying the pixels or
 * retaining the texture. Then, under the gate, it stamps and numbers that slot, makes it the
 * newest and raises FrameReady. The renderer calls TryAcquire with the number it last drew and
 * receives a FrameLease that pins the slot; disposing the lease frees it through Release. The
 * renderer reports each picture it put up through NoteShown, which feeds the means, histogram and
 * change tally that Presentation and ShownChanges read back. StartSession and RestoreSession set
 * those means aside or put them back.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Galnevia.Client.Core;
using Galnevia.Media;
using Galnevia.Protocol.Reports;

namespace Galnevia.Client.Rendering;

/// <summary>
/// Consumer-paced three-slot mailbox for decoded monitor frames.
/// Producer publication retains the newest immutable image; consumer acquisition
/// leases it without a copy. Older unpinned images are reused, capping video
/// memory independently of network and decode rate.
/// </summary>
internal sealed class FrameMailbox : IDisposable
{
    // One gate guards the mailbox and the running means that describe it, so a
    // snapshot can never disagree with itself about how many frames were seen.
    private readonly object _gate = new();

    /// <summary>
    /// Three slots are enough because at most one is the newest and one is leased, so FreeSlot can
    /// always find a third; fewer slots would break that.
    /// </summary>
    private readonly Slot[] _slots = [new Slot(), new Slot(), new Slot()];
    /// <summary>
    /// -1 before the first publication and after Dispose; TryAcquire returns false while it is -1.
    /// </summary>
    private int _latest = -1;          // Newest published image.
    /// <summary>
    /// -1 while no lease is out; only one lease exists at a time, and TryAcquire refuses a second
    /// until Release clears this.
    /// </summary>
    private int _leased = -1;          // Image pinned by the renderer.

    // How long the pictures wait before they are shown. Guarded by _gate like
    // the slot state they describe.
    private readonly ChangeTally _tally = new();
    /// <summary>
    /// Publication count when the current period began; NoteShown ignores numbers at or below it,
    /// so pictures from before StartSession are not counted in the new period.
    /// </summary>
    private long _sessionFloor;
    /// <summary>
    /// Highest number NoteShown has counted, so a repeated or out-of-order report is not counted
    /// twice; StartSession does not reset it.
    /// </summary>
    private long _lastShownNumber;
    private PresentedFrame? _lastPresentedFrame;
    /// <summary>
    /// _published counts every accepted publication and _acquired every lease, so their difference
    /// is the number of pictures replaced before the renderer took them.
    /// </summary>
    private long _published, _acquired;
    /// <summary>
    /// _presented is the period's count behind the means and resets with the session, while _shown
    /// keeps counting for the mailbox's whole life.
    /// </summary>
    private long _presented;
    private long _shown;
    /// <summary>
    /// Sum of Stopwatch ticks from publication to presentation, held as a double so
    /// PresentationTotals can carry it; Presentation divides it by _presented.
    /// </summary>
    private double _presentTicks;
    private long _peakPresentTicks;
    /// <summary>
    /// StartSession assigns a new histogram instead of clearing this one, so the histogram handed
    /// out with the ended totals keeps its values.
    /// </summary>
    private LatencyHistogram _presentTiming = new();
    private bool _watched;
    private bool _showAtOnce;
    private bool _disposed;
    /// <summary>
    /// Read and written with Volatile outside the gate, because VideoProcessing takes no lock.
    /// </summary>
    private Func<VideoProcessingSnapshot>? _videoProcessingSource;
    private VideoProcessingSnapshot? _lastVideoProcessing;

    /// <summary>The most recent picture actually put up while the statistics
    /// are watched. It is never the pixels or the GPU texture, only the short
    /// description the support history keeps.</summary>
    public PresentedFrame? LastPresentedFrame
    {
        // Returns null once disposed or while unwatched, even though the last description is still
        // kept.
        get { lock (_gate) return (!_disposed && _watched) ? _lastPresentedFrame : null; }
    }

    /// <summary>Picture processing after presentation, live while the viewer
    /// is open and the state it left behind afterwards.</summary>
    public VideoProcessingSnapshot VideoProcessing =>
        Volatile.Read(ref _videoProcessingSource)?.Invoke()
        ?? Volatile.Read(ref _lastVideoProcessing);

    /// <summary>Keeps reporting the processing state, using
    /// <paramref name="source"/> while it runs and <paramref name="final"/>
    /// when the source has nothing to report.</summary>
    public void FollowVideoProcessing(Func<VideoProcessingSnapshot> source, VideoProcessingSnapshot? final = null)
    {
        // The fallback is written before the source, so a reader that sees the new source also
        // sees the fallback that goes with it.
        Volatile.Write(ref _lastVideoProcessing, final);
        Volatile.Write(ref _videoProcessingSource, source);
    }
    public event Action? FrameReady;

    public long Published => Volatile.Read(ref _published);
    public long Acquired => Volatile.Read(ref _acquired);
    /// <summary>
    /// Clamped at zero; for example 10 published and 7 acquired gives 3 pictures replaced before
    /// the renderer got to them.
    /// </summary>
    public long Dropped => Math.Max(0, Published - Acquired);
    public long Shown => Volatile.Read(ref _shown);

    public bool Watched
    {
        get => Volatile.Read(ref _watched);
        // Switching the watching off rebases the change marks; the
        // publication side learns about it from the shared flag.
        set
        {
            // Rebasing under the gate keeps a tally snapshot from mixing marks from before and
            // after the switch.
            lock (_gate)
            {
                if (!value)
                    _tally.Rebase();
                Volatile.Write(ref _watched, value);
            }
        }
    }

    /// <summary>How often a frame reached the screen per change. Null while
    /// the status window is not being watched.</summary>
    public ChangeTallySnapshot? ShownChanges()
    {
        lock (_gate) return Watched ? _tally.Snapshot() : null;
    }

    /// <summary>True while the viewer should put each new image on screen
    /// the moment it is prepared instead of waiting for a frame opportunity
    /// to pick up the newest one.</summary>
    public bool ShowAtOnce
    {
        get => Volatile.Read(ref _showAtOnce);
        set => Volatile.Write(ref _showAtOnce, value);
    }

    /// <summary>How long one picture took from being prepared to being put up
    /// on the screen. Null while no picture has been put up.</summary>
    public FramePresentationStatistics? Presentation()
    {
        // Converts ticks to milliseconds. With a 10 MHz Stopwatch, 3 pictures totalling 450,000
        // ticks give a mean of 15 ms; the peak converts the same way without dividing by the
        // count.
        lock (_gate)
            return _presented == 0 ? null : new FramePresentationStatistics(
                _presented,
                (_presentTicks * 1000.0) / Stopwatch.Frequency / _presented,
                _peakPresentTicks * 1000.0 / Stopwatch.Frequency)
            { PublishToPresent = _presentTiming.Snapshot() };
    }

    /// <summary>Remembers that this picture of the monitor with this number went
    /// up on the screen. A number that is no newer than the one already on, or
    /// one left over from an earlier session, is not counted again, and a
    /// measurement the clock could not produce is dropped for the same reason.</summary>
    public void NoteShown(long number, ushort change,
        long publishedTimestamp, long presentedTimestamp, PresentedFrame? presentation = null)
    {
        lock (_gate)
        {
            // A number equal to the last one shown, such as a redraw of the same picture, returns
            // here without touching any counter.
            if (_disposed || number <= _lastShownNumber || number <= _sessionFloor
                || presentedTimestamp < publishedTimestamp) return;

            // Never negative, because of the check above.
            long elapsed = presentedTimestamp - publishedTimestamp;
            _lastShownNumber = number;
            if (presentation is not null) _lastPresentedFrame = presentation;
            _shown++;
            _presented++;
            _presentTicks += elapsed;
            _peakPresentTicks = Math.Max(_peakPresentTicks, elapsed);
            _presentTiming.Observe(elapsed * 1000.0 / Stopwatch.Frequency);
            _tally.Shown(change);
        }
    }

    /// <summary>Resets every running mean that describes the viewer rather than
    /// the monitor, and returns the totals of the period that is ending.</summary>
    public PresentationTotals StartSession()
    {
        lock (_gate)
        {
            // The ended totals take the old histogram object itself; a fresh one is assigned
            // below, so later observations cannot change what is returned.
            var ended = new PresentationTotals(_presented, _presentTicks, _peakPresentTicks, _presentTiming);
            // Pictures already published belong to the ended period, so NoteShown ignores them
            // from now on.
            _sessionFloor = _published;
            _lastPresentedFrame = null;
            _presented = 0;
            _presentTicks = 0;
            _peakPresentTicks = 0;
            _presentTiming = new LatencyHistogram();
            _tally.Rebase();
            return ended;
        }
    }

    /// <summary>Puts a period that was set aside back. This adds nothing and
    /// moves the floor to now, so the statistics carry straight on instead of
    /// starting from zero.</summary>
    public void RestoreSession(PresentationTotals totals)
    {
        lock (_gate)
        {
            // Only pictures published after the restore add to the restored totals.
            _sessionFloor = _published;
            _presented = totals.Count;
            _presentTicks = totals.Ticks;
            _peakPresentTicks = totals.PeakTicks;
            // Totals without a histogram start a fresh one.
            _presentTiming = totals.Timing ?? new LatencyHistogram();
            _tally.Rebase();
        }
    }

    /// <summary>The running means of a period, for setting one aside and for
    /// putting it back. Only durations travel, so they mean the same thing on
    /// another occasion.</summary>
    internal readonly record struct PresentationTotals(long Count, double Ticks, long PeakTicks, LatencyHistogram? Timing);

    /// <summary>
    /// Texture frames are published with no monitor size, so the slot falls back to the frame size;
    /// byte frames are copied.
    /// </summary>
    public void Publish(VideoFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.IsTexture)
        {
            PublishTexture(frame, 0, 0, 0);
            return;
        }
        Publish(frame.Pixels, frame.Width, frame.Height, frame.Stride, frame.CaptureTimestampMicros);
    }

    public void Publish(VideoFrame frame, int monitorWidth, int monitorHeight, ushort change = 0,
        PresentedFrame? presentation = null)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.IsTexture)
        {
            PublishTexture(frame, monitorWidth, monitorHeight, change, presentation);
            return;
        }
        Publish(frame.Pixels, frame.Width, frame.Height, frame.Stride, frame.CaptureTimestampMicros,
            monitorWidth, monitorHeight, change: change, presentation: presentation);
    }

    // A texture frame is retained rather than copied, and released once its
    // slot is reused or the publication is not accepted.
    private void PublishTexture(VideoFrame frame, int monitorWidth, int monitorHeight, ushort change,
        PresentedFrame? presentation = null)
    {
        // Retained before any lock so the slot holds its own reference; the finally block drops it
        // again on every early return.
        VideoFrame retained = frame.Retain();
        bool accepted = false;
        try
        {
            int index;
            lock (_gate)
            {
                if (_disposed) return;
                // The chosen slot is neither the newest nor the leased one, so TryAcquire cannot
                // read it while it is filled outside the gate.
                index = FreeSlot();
            }

            Slot slot = _slots[index];
            // Releases the texture an older picture left in this slot.
            slot.Texture?.Dispose();
            slot.Texture = retained;
            slot.Width = frame.Width;
            slot.Height = frame.Height;
            // Stride 0 marks a slot without a pixel copy; TryAcquire then passes no buffer to the
            // lease because Texture is set.
            slot.Stride = 0;
            slot.CaptureMicros = frame.CaptureTimestampMicros;
            slot.Change = change;
            slot.Presentation = presentation;
            // A zero or negative monitor size means unknown and falls back to the frame size; for
            // example 0×0 with a 1920×1080 frame records 1920×1080.
            bool monitorKnown = monitorWidth > 0 && monitorHeight > 0;
            slot.MonitorWidth = monitorKnown ? monitorWidth : frame.Width;
            slot.MonitorHeight = monitorKnown ? monitorHeight : frame.Height;

            lock (_gate)
            {
                // If the mailbox was disposed between the two locks, nothing is published and the
                // finally block releases the retained frame.
                if (_disposed) return;
                // The start of the wait for this picture's turn on the screen,
                // stamped when the picture was actually handed over.
                slot.PublishedTimestamp = Stopwatch.GetTimestamp();
                // Texture publications always count in the timing statistics.
                slot.TrackPresentation = true;
                slot.Number = ++_published;
                _latest = index;
                accepted = true;
            }
        }
        finally
        {
            if (!accepted) retained.Dispose();
        }

        // Raised after the gate is released, so handlers run without holding it.
        FrameReady?.Invoke();
    }

    // The lowest slot that is neither the newest image a render can still pick
    // up nor the one being drawn; with three slots one of them is always free.
    private int FreeSlot()
    {
        // With _latest 0 and _leased 1 the loop steps past both and returns 2; when neither is set
        // it returns 0.
        int i = 0;
        while (i == _latest || i == _leased) i++;
        return i;
    }

    /// <param name="change">Which change it belonged to, for the statistics window.</param>
    /// <param name="presentation">What the capture reported about how this picture was
    /// processed, when it described one of its own.</param>
    public void Publish(ReadOnlySpan<byte> bgra, int width, int height, int stride, long captureMicros,
        int monitorWidth = 0, int monitorHeight = 0, bool trackPresentation = true, ushort change = 0,
        PresentedFrame? presentation = null)
    {
        // Sizes that cannot hold 4-byte BGRA rows are ignored, and nothing is published.
        if (width <= 0 || height <= 0 || stride < width * 4) return;
        // The last row needs only width*4 bytes, not a full stride: 100×2 at stride 512 needs 512
        // + 400 = 912 bytes. The sum is computed in long so the int.MaxValue check can catch
        // overflow.
        long needed = (long)stride * (height - 1) + width * 4L;
        if (bgra.Length < needed || needed > int.MaxValue) return;
        int count = (int)needed;

        int index;
        lock (_gate)
        {
            if (_disposed) return;
            index = FreeSlot();
        }
        Slot slot = _slots[index];

        // A copy follows a texture into a recycled slot, and the texture it
        // pinned is released before another one is.
        slot.Texture?.Dispose();
        slot.Texture = null;
        // A buffer is reused while it is large enough; it is allocated pinned, so
        // FrameLease.Address can hand out a stable pointer.
        if (slot.Buffer is null || slot.Buffer.Length < count)
            slot.Buffer = GC.AllocateUninitializedArray<byte>(count, pinned: true);
        bgra.Slice(0, count).CopyTo(slot.Buffer);
        slot.Width = width;
        slot.Height = height;
        slot.Stride = stride;
        slot.CaptureMicros = captureMicros;
        slot.Change = change;
        slot.Presentation = presentation;
        bool monitorKnown = monitorWidth > 0 && monitorHeight > 0;
        slot.MonitorWidth = monitorKnown ? monitorWidth : width;
        slot.MonitorHeight = monitorKnown ? monitorHeight : height;
        lock (_gate)
        {
            if (_disposed) return;
            // The start of the wait for this picture's turn on the screen,
            // stamped when the picture was actually handed over.
            slot.PublishedTimestamp = Stopwatch.GetTimestamp();
            // Callers can leave a picture out of the timing statistics; the flag travels with the
            // slot to its lease.
            slot.TrackPresentation = trackPresentation;
            // Numbers every image, shown or not.
            slot.Number = ++_published;
            // From here TryAcquire can lease this slot, and the previous newest slot becomes free
            // for the next publication unless it is leased.
            _latest = index;
        }
        FrameReady?.Invoke();
    }

    /// <summary>
    /// lastSeen is the number of the picture the caller drew last, so the same picture is not
    /// leased twice.
    /// </summary>
    public bool TryAcquire(long lastSeen, out FrameLease lease)
    {
        lock (_gate)
        {
            // Fails when disposed, when nothing has been published, when a lease is still out, or
            // when the newest picture is the one already seen.
            if (_disposed || _latest < 0 || _leased >= 0 || _slots[_latest].Number == lastSeen)
            {
                lease = default;
                return false;
            }
            Slot slot = _slots[_latest];
            _leased = _latest;
            // Counted once per lease; Dropped is derived from this.
            _acquired++;
            // The texture is retained, not moved, so a newer publication
            // cannot release the memory under a frame that is still shown.
            lease = new FrameLease(this, _latest, slot.Texture is null ? slot.Buffer : null,
                slot.Width, slot.Height, slot.Stride, slot.CaptureMicros, slot.Number)
            {
                MonitorWidth = slot.MonitorWidth,
                MonitorHeight = slot.MonitorHeight,
                Change = slot.Change,
                Presentation = slot.Presentation,
                PublishedTimestamp = slot.PublishedTimestamp,
                TrackPresentation = slot.TrackPresentation,
                Texture = slot.Texture?.Retain()
            };
            return true;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            // Clearing the newest index stops further acquires; the slot textures are released,
            // while a lease still out keeps its own retained reference.
            _latest = -1;
            foreach (Slot s in _slots)
            {
                s.Texture?.Dispose();
                s.Texture = null;
            }
        }
    }

    internal void Release(int index)
    {
        lock (_gate)
        {
            // An index that is not the current lease is ignored, so a default or stale lease
            // cannot free another lease's slot.
            if (_leased == index) _leased = -1;
        }
    }

    /// <summary>
    /// Written by the publisher only while the slot is neither newest nor leased, and read under
    /// the gate by TryAcquire.
    /// </summary>
    private sealed class Slot
    {
        public byte[]? Buffer;
        public VideoFrame? Texture;
        public int Width, Height, Stride, MonitorWidth, MonitorHeight;
        public long CaptureMicros;
        public ushort Change;
        public PresentedFrame? Presentation;
        public long Number;
        // The start of the wait for this picture's turn on the screen.
        public long PublishedTimestamp;
        // Whether this picture counts as presented in the timing statistics.
        public bool TrackPresentation;
    }
}


/// <summary>
/// A leased, immutable-until-released mailbox image. A leased texture stays
/// alive through the retained frame even after a newer publication, so a
/// release is only the hold on the slot being reused.
/// </summary>
internal readonly struct FrameLease : IDisposable
{
    /// <summary>
    /// Null in a default lease, whose Dispose then leaves the mailbox alone.
    /// </summary>
    private readonly FrameMailbox? _owner;
    private readonly int _index;
    private readonly byte[]? _buffer;

    internal FrameLease(FrameMailbox owner, int index, byte[]? buffer, int width, int height, int stride,
        long captureMicros, long number)
    {
        _owner = owner;
        _index = index;
        _buffer = buffer;
        Width = width;
        Height = height;
        Stride = stride;
        CaptureMicros = captureMicros;
        Number = number;
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public int MonitorWidth { get; init; }
    public int MonitorHeight { get; init; }
    public long CaptureMicros { get; }
    public long Number { get; }
    // Which change the picture belonged to.
    public ushort Change { get; init; }
    // How the picture was processed, when its source described it.
    public PresentedFrame? Presentation { get; init; }
    // The start of the wait for this picture's turn on the screen.
    public long PublishedTimestamp { get; init; }
    // Whether this picture counts as presented in the timing statistics.
    public bool TrackPresentation { get; init; }
    public VideoFrame? Texture { get; init; }
    public bool IsTexture => Texture is not null;
    /// <summary>
    /// Uses the same length formula as Publish, so the span covers only the picture bytes even when
    /// the buffer is larger.
    /// </summary>
    public System.ReadOnlySpan<byte> Pixels => _buffer is null ? default : new System.ReadOnlySpan<byte>(_buffer, 0, Stride * (Height - 1) + Width * 4);
    /// <summary>
    /// The buffer was allocated pinned, so this address does not move while the lease holds the
    /// slot.
    /// </summary>
    public unsafe nint Address => _buffer is null ? 0 : (nint)Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(_buffer));

    public void Dispose()
    {
        // Releases the texture reference the lease took, then its hold on the slot.
        Texture?.Dispose();
        _owner?.Release(_index);
    }
}
