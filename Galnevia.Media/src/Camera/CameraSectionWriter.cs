/*
 * Publishes camera pictures and placeholder cards into the shared section that CameraSectionReader
 * reads, and keeps the header, heartbeat and generation that let a reader judge it. Initialize
 * builds the header and cards and raises the anchor. PublishCanvas then fills live slots under a
 * per-slot sequence lock and points the canvas's table entry at each new one, while Pause, Resume,
 * ShowStandby, ShowNoSignal and Retire repoint the table at card or standby slots and blank the
 * live slots. Tick or Heartbeat must run more often than once a second, because a reader treats a
 * heartbeat over a second old as stale; Tick also drops a stalled Live, or a Standby still waiting
 * for pictures, to No Signal. Every method that touches the section or the presentation state
 * holds one lock.
 */
using System.Buffers.Binary;

namespace Galnevia.Media.Camera;

/// <summary>
/// The writer side of the camera section. It lives in this assembly so the reader
/// and the writer share the one layout definition.
/// </summary>
/// <remarks>
/// All of the methods are serialized, so two callers are never inside the writer at
/// once.
/// </remarks>
public sealed class CameraSectionWriter
{
    /// <summary>
    /// How long a standby that expects pictures waits for one before the canvases
    /// fall back to No Signal.
    /// </summary>
    public const int StandbyNoFrameMs = 5_000;

    /// <summary>
    /// Guards _presentation, _open, _lastFrame, _expectedSince and every write into the section.
    /// </summary>
    private readonly object _gate = new();

    private readonly Memory<byte> _memory;
    private readonly TimeProvider _clock;

    private CameraPresentation _presentation;
    private bool _open;

    /// <summary>
    /// Timestamp of the last published picture, in clock ticks; zero when no picture has gone out
    /// since the last change of presentation.
    /// </summary>
    private long _lastFrame;

    // When a standby that expects pictures was put up — zero while there is
    // nothing outstanding.
    private long _expectedSince;

    public CameraSectionWriter(Memory<byte> section, TimeProvider? clock = null)
    {
        // Fields are also read and written in place as native integers through SectionAccess, so
        // only a little-endian host matches the section's byte order.
        if (!BitConverter.IsLittleEndian)
        {
            throw new PlatformNotSupportedException("The camera section is little endian.");
        }

        // A short section is refused here, so every later slice of the layout stays within the
        // memory.
        if (section.Length < CameraSectionLayout.SectionBytes)
        {
            throw new ArgumentException(
                $"The section is {CameraSectionLayout.SectionBytes} bytes, not {section.Length}.",
                nameof(section));
        }

        _memory = section;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>What the canvases are showing right now.</summary>
    public CameraPresentation Presentation
    {
        get
        {
            lock (_gate)
            {
                return _presentation;
            }
        }
    }

    /// <summary>Whether the section has a header a reader will take. False until <see cref="Initialize"/> commits one.</summary>
    public bool IsOpen
    {
        get
        {
            lock (_gate)
            {
                return _open;
            }
        }
    }

    /// <summary>
    /// Writes the header, paints the two cards, and commits the header. Everything in
    /// the section is written first and the magic goes in last — a reader that arrives
    /// before it sees a section that is not there yet, and one that arrives after it
    /// sees a complete header.
    /// </summary>
    /// <remarks>
    /// The generation goes on from the one already in the section, plus one.
    /// </remarks>
    public void Initialize(uint writerSessionId = 0)
    {
        lock (_gate)
        {
            Span<byte> section = _memory.Span;

            // The anchor goes: a header that is being rewritten is not one to be read.
            SectionAccess.U32(section, CameraSectionLayout.OffMagic) = 0;
            // Keeps the zeroed anchor ahead of every rewrite below.
            Interlocked.MemoryBarrier();

            // The table first, so no canvas names a slot that is being rewritten.
            foreach (CameraCanvas canvas in CameraSectionLayout.Canvases)
            {
                PresentSlot(section, canvas, CameraSectionLayout.SlotNoSignalCard);
            }

            // Live slots are blanked and their stamps cleared, so no picture from before the
            // rewrite can be shown again.
            WipeLiveSlots(section);

            foreach (CameraCanvas canvas in CameraSectionLayout.Canvases)
            {
                WriteCard(section, canvas, CameraSectionLayout.SlotPausedCard, CameraCard.Paused);
                WriteCard(section, canvas, CameraSectionLayout.SlotNoSignalCard, CameraCard.NoSignal);
            }

            // The generation is read before anything else in the header is rewritten, so a
            // reinitialized section carries the next number: 7 becomes 8.
            ulong generation = SectionAccess.U64(section, CameraSectionLayout.OffGeneration) + 1;

            BinaryPrimitives.WriteUInt16LittleEndian(section.Slice(CameraSectionLayout.OffVersion, 2), CameraSectionLayout.ProtocolVersion);
            BinaryPrimitives.WriteUInt16LittleEndian(section.Slice(CameraSectionLayout.OffHeaderBytes, 2), CameraSectionLayout.HeaderBytes);
            BinaryPrimitives.WriteUInt32LittleEndian(section.Slice(CameraSectionLayout.OffCanvasCount, 4), 2);
            // Of these fixed-offset values, the reader compares only the one at offset 20, which
            // must be 1.
            BinaryPrimitives.WriteUInt32LittleEndian(section.Slice(12, 4), 30);
            BinaryPrimitives.WriteUInt32LittleEndian(section.Slice(16, 4), 1);
            BinaryPrimitives.WriteUInt32LittleEndian(section.Slice(20, 4), 1);
            BinaryPrimitives.WriteUInt32LittleEndian(section.Slice(CameraSectionLayout.OffWriterSessionId, 4), writerSessionId);
            // The reader compares this with its own clock's frequency and shows BadClock on a
            // mismatch.
            BinaryPrimitives.WriteUInt64LittleEndian(section.Slice(CameraSectionLayout.OffQpcFrequency, 8), (ulong)_clock.TimestampFrequency);
            BinaryPrimitives.WriteUInt64LittleEndian(section.Slice(CameraSectionLayout.OffGeneration, 8), generation);

            // The frame count starts again from zero.
            BinaryPrimitives.WriteUInt64LittleEndian(section.Slice(CameraSectionLayout.OffFramesPublished, 8), 0);

            foreach (CameraCanvas canvas in CameraSectionLayout.Canvases)
            {
                // Each entry repeats, field for field, the geometry the reader's CheckHeader
                // demands; the word at 24 is the last filled slot that PublishCanvas reads back.
                Span<byte> entry = section.Slice(CameraSectionLayout.CanvasEntryOffset(canvas.Index), CameraSectionLayout.CanvasEntryBytes);

                BinaryPrimitives.WriteUInt32LittleEndian(entry[..4], (uint)canvas.Width);
                BinaryPrimitives.WriteUInt32LittleEndian(entry.Slice(4, 4), (uint)canvas.Height);
                BinaryPrimitives.WriteUInt32LittleEndian(entry.Slice(8, 4), (uint)canvas.StrideY);
                BinaryPrimitives.WriteUInt32LittleEndian(entry.Slice(12, 4), (uint)canvas.SlotBytes);
                BinaryPrimitives.WriteUInt32LittleEndian(entry.Slice(16, 4), (uint)canvas.FirstSlot);
                BinaryPrimitives.WriteUInt32LittleEndian(entry.Slice(20, 4), (uint)CameraSectionLayout.SlotNoSignalCard);
                BinaryPrimitives.WriteUInt32LittleEndian(entry.Slice(24, 4), 2);
                BinaryPrimitives.WriteUInt32LittleEndian(entry.Slice(28, 4), 0);
            }

            StoreHeartbeat(section);

            // The heartbeat is stored before the anchor goes up, so a reader that
            // sees the anchor sees a heartbeat too.
            Interlocked.MemoryBarrier();
            // A volatile store, so the anchor cannot become visible before the header writes above
            // it.
            Volatile.Write(ref SectionAccess.U32(section, CameraSectionLayout.OffMagic), CameraSectionLayout.Magic);

            // The writer's own state starts at No Signal, matching the table just written.
            _presentation = CameraPresentation.NoSignal;
            _lastFrame = 0;
            _expectedSince = 0;
            _open = true;
        }
    }

    /// <summary>Proves the writer is still running. Safe to call often, and ignored until the section is open.</summary>
    public void Heartbeat()
    {
        lock (_gate)
        {
            if (_open)
            {
                StoreHeartbeat(_memory.Span);
            }
        }
    }

    /// <summary>
    /// Two seconds without a picture is a camera that stopped, and a standby that
    /// expects pictures gives up after <see cref="StandbyNoFrameMs"/>; both fall back
    /// to No Signal.
    /// </summary>
    public void Tick()
    {
        lock (_gate)
        {
            if (!_open)
            {
                return;
            }

            Span<byte> section = _memory.Span;

            // First, so the heartbeat moves even while a card stays up for hours.
            StoreHeartbeat(section);

            // Elapsed counts in milliseconds: at 10,000,000 ticks per second, a last frame
            // 25,000,000 ticks old is 2,500 ms and drops the canvases to No Signal.
            if (_presentation == CameraPresentation.Live && Elapsed(_lastFrame) >= 2_000)
            {
                ShowNoSignalCore(section, bumpGeneration: false);
                return;
            }

            // _expectedSince is zero for a standby that expects nothing, so that standby stays up
            // until another call changes it.
            if (_presentation == CameraPresentation.Standby
                && _expectedSince != 0
                && Elapsed(_expectedSince) >= StandbyNoFrameMs)
            {
                ShowNoSignalCore(section, bumpGeneration: false);
            }
        }
    }

    /// <summary>
    /// Publishes one picture for one canvas.
    /// </summary>
    /// <returns>False when nothing changed — the section is not open or the canvases are paused.</returns>
    public bool PublishCanvas(int canvas, ReadOnlySpan<byte> nv12)
    {
        // Arguments are checked before the lock, and a wrong canvas or size throws instead of
        // writing.
        if ((uint)canvas >= 2)
        {
            throw new ArgumentOutOfRangeException(nameof(canvas));
        }

        CameraCanvas geometry = CameraSectionLayout.Canvases[canvas];

        if (nv12.Length != geometry.Nv12Bytes)
        {
            throw new ArgumentException(
                $"A picture of canvas {canvas} is {geometry.Nv12Bytes} bytes, not {nv12.Length}.",
                nameof(nv12));
        }

        lock (_gate)
        {
            // A paused canvas stays on the paused card.
            if (!_open || _presentation == CameraPresentation.Paused)
            {
                return false;
            }

            Span<byte> section = _memory.Span;

            int entry = CameraSectionLayout.CanvasEntryOffset(canvas);

            // The last slot filled for this canvas; a value at or past LiveSlots is clamped to the
            // final live slot, so the next publish wraps to slot 0.
            uint last = SectionAccess.ReadU32(section, entry + 24);

            // The live slot after the one published last, so the slot on screen is
            // never the one being rewritten.
            int slot = ((last < CameraSectionLayout.LiveSlotCount ? (int)last : CameraSectionLayout.LiveSlotCount - 1) + 1)
                % CameraSectionLayout.LiveSlotCount;

            ref ulong seq = ref SectionAccess.U64(section, CameraSectionLayout.SlotSeqOffset(canvas, slot));
            // Forcing the low bit makes the sequence odd even if a write was left open: 4 becomes
            // 5 and then 6, while a leftover 7 stays 7 and then becomes 8.
            ulong filing = seq | 1;

            Volatile.Write(ref seq, filing);
            // The odd sequence must be visible before any byte of the plane changes, or a reader
            // could copy half a new picture and still see an unchanged even sequence.
            Interlocked.MemoryBarrier();

            // The whole picture is copied every time.
            nv12.CopyTo(section.Slice(geometry.SlotOffset(slot), nv12.Length));

            // The clock is read after the plane is written, so the stamp is never
            // older than the picture.
            ulong stamp = Now();
            // Now never returns zero, so a published live slot always passes the reader's
            // zero-stamp test.
            SectionAccess.U64(section, CameraSectionLayout.SlotQpcOffset(canvas, slot)) = stamp;

            // The plane and stamp are ordered before the closing even sequence, so a reader that
            // sees the even value sees the whole write.
            Interlocked.MemoryBarrier();
            Volatile.Write(ref seq, filing + 1);
            Volatile.Write(ref SectionAccess.U32(section, entry + 24), (uint)slot);
            // The table moves only after the slot is closed, so the slot a reader is sent to
            // already holds an even sequence.
            Volatile.Write(ref SectionAccess.U32(section, entry + CameraSectionLayout.CanvasOffPresentSlot), (uint)slot);

            _presentation = CameraPresentation.Live;
            // Kept in the same ticks as the stamp, which Tick measures against for the two-second
            // rule.
            _lastFrame = (long)stamp;
            // A picture arriving ends any wait a standby was keeping.
            _expectedSince = 0;

            return true;
        }
    }

    /// <summary>Counts one frame across the pair of pictures behind it.</summary>
    public void CompleteFrame()
    {
        lock (_gate)
        {
            if (!_open)
            {
                return;
            }

            Span<byte> section = _memory.Span;
            StoreHeartbeat(section);

            // A plain read and a volatile store; the lock keeps two calls from interleaving on the
            // counter.
            Volatile.Write(
                ref SectionAccess.U64(section, CameraSectionLayout.OffFramesPublished),
                SectionAccess.U64(section, CameraSectionLayout.OffFramesPublished) + 1);
        }
    }

    /// <summary>Puts the paused card on both canvases and stops taking pictures.</summary>
    public void Pause()
    {
        lock (_gate)
        {
            // The state changes even when the section is not open, though a later Initialize
            // resets it to No Signal.
            _presentation = CameraPresentation.Paused;
            _expectedSince = 0;

            if (!_open)
            {
                return;
            }

            Span<byte> section = _memory.Span;

            foreach (CameraCanvas canvas in CameraSectionLayout.Canvases)
            {
                // Both canvases move to the paused card before the live slots are blanked, so
                // neither shows a slot while it is rewritten.
                PresentSlot(section, canvas, CameraSectionLayout.SlotPausedCard);
            }

            WipeLiveSlots(section);
            // Pause, Resume and Retire advance the generation; Tick and ShowNoSignal do not.
            BumpGeneration(section);
            StoreHeartbeat(section);
        }
    }

    /// <summary>Leaves the paused card for No Signal, which is what a resume always lands on.</summary>
    public void Resume()
    {
        lock (_gate)
        {
            // Only a paused writer resumes; in any other state the call returns with nothing
            // changed.
            if (_presentation != CameraPresentation.Paused)
            {
                return;
            }

            _presentation = CameraPresentation.NoSignal;
            // No Signal stays up until the next PublishCanvas turns the canvases live; Pause
            // already blanked the live slots.
            _lastFrame = 0;

            if (!_open)
            {
                return;
            }

            Span<byte> section = _memory.Span;

            foreach (CameraCanvas canvas in CameraSectionLayout.Canvases)
            {
                PresentSlot(section, canvas, CameraSectionLayout.SlotNoSignalCard);
            }

            BumpGeneration(section);
            StoreHeartbeat(section);
        }
    }

    /// <summary>
    /// Shows the standby slot on both canvases.
    /// </summary>
    /// <param name="expectPictures">True when pictures are expected: without one within <see cref="StandbyNoFrameMs"/> the canvases fall back to No Signal.</param>
    public void ShowStandby(bool expectPictures)
    {
        lock (_gate)
        {
            if (!_open || _presentation == CameraPresentation.Paused)
            {
                return;
            }

            // A picture is already live and asking again must not take it down.
            if (expectPictures && _presentation == CameraPresentation.Live)
            {
                return;
            }

            // When already standing by, the table is left as it is and only the wait below
            // changes, so calling again with true restarts the five-second window and calling with
            // false ends it.
            if (_presentation != CameraPresentation.Standby)
            {
                Span<byte> section = _memory.Span;

                // The live slots are retired first, so the standby slot shows black
                // rather than the last picture.
                WipeLiveSlots(section);

                foreach (CameraCanvas canvas in CameraSectionLayout.Canvases)
                {
                    // The standby slot is slot 0, which the wipe above has just painted black.
                    PresentSlot(section, canvas, 0);
                }

                _presentation = CameraPresentation.Standby;
                _lastFrame = 0;

                StoreHeartbeat(section);
            }

            // Now is never zero, so a nonzero _expectedSince always means a wait is running.
            _expectedSince = expectPictures ? (long)Now() : 0;
        }
    }

    /// <summary>Shows No Signal on both canvases unless they are paused.</summary>
    public void ShowNoSignal()
    {
        lock (_gate)
        {
            if (!_open || _presentation == CameraPresentation.Paused)
            {
                return;
            }

            ShowNoSignalCore(_memory.Span, bumpGeneration: false);
        }
    }

    /// <summary>
    /// Takes the pictures off screen and lowers the anchor, so a reader shows black
    /// rather than the last pictures behind a closed camera.
    /// </summary>
    public void Retire()
    {
        lock (_gate)
        {
            // The state falls to No Signal even on a writer that was never opened.
            _presentation = CameraPresentation.NoSignal;
            _expectedSince = 0;

            if (!_open)
            {
                return;
            }

            // With _open false, Heartbeat, Tick, CompleteFrame and PublishCanvas do nothing until
            // Initialize runs again.
            _open = false;

            Span<byte> section = _memory.Span;
            // The anchor drops first, so a reader fails on BadMagic before any of the table and
            // slot rewrites below.
            Volatile.Write(ref SectionAccess.U32(section, CameraSectionLayout.OffMagic), 0);
            Interlocked.MemoryBarrier();

            foreach (CameraCanvas canvas in CameraSectionLayout.Canvases)
            {
                PresentSlot(section, canvas, CameraSectionLayout.SlotNoSignalCard);
            }

            WipeLiveSlots(section);
            BumpGeneration(section);
        }
    }

    /// <summary>
    /// Shared by Tick and ShowNoSignal; the caller holds the lock and has already checked that the
    /// section is open.
    /// </summary>
    private void ShowNoSignalCore(Span<byte> section, bool bumpGeneration)
    {
        _presentation = CameraPresentation.NoSignal;
        _lastFrame = 0;
        _expectedSince = 0;

        foreach (CameraCanvas canvas in CameraSectionLayout.Canvases)
        {
            PresentSlot(section, canvas, CameraSectionLayout.SlotNoSignalCard);
        }

        // The live slots are retired so no old picture stays behind the card.
        WipeLiveSlots(section);

        if (bumpGeneration)
        {
            BumpGeneration(section);
        }
    }

    /// <summary>Puts one slot on screen for one canvas.</summary>
    private static void PresentSlot(Span<byte> section, CameraCanvas canvas, int slot)
    {
        // A volatile store, so earlier writes to the slot it names are visible before the table
        // names it.
        Volatile.Write(
            ref SectionAccess.U32(section, CameraSectionLayout.CanvasEntryOffset(canvas.Index) + CameraSectionLayout.CanvasOffPresentSlot),
            (uint)slot);
    }

    /// <summary>
    /// Paints the live slots black, with the seqlock around each, and clears their stamps.
    /// </summary>
    private static void WipeLiveSlots(Span<byte> section)
    {
        foreach (CameraCanvas canvas in CameraSectionLayout.Canvases)
        {
            for (int slot = 0; slot < CameraSectionLayout.LiveSlotCount; slot++)
            {
                ref ulong seq = ref SectionAccess.U64(section, CameraSectionLayout.SlotSeqOffset(canvas.Index, slot));
                // The same sequence discipline as PublishCanvas, so a reader copying a live slot
                // during the wipe sees its sequence move and retries.
                ulong filing = seq | 1;

                Volatile.Write(ref seq, filing);
                Interlocked.MemoryBarrier();

                Span<byte> plane = section.Slice(canvas.SlotOffset(slot), canvas.Nv12Bytes);
                plane[..canvas.UvOffset].Fill(16);
                plane[canvas.UvOffset..].Fill(128);

                // A zero stamp never passes the reader's IsFreshStamp.
                SectionAccess.U64(section, CameraSectionLayout.SlotQpcOffset(canvas.Index, slot)) = 0;

                Interlocked.MemoryBarrier();
                Volatile.Write(ref seq, filing + 1);
            }
        }
    }

    /// <summary>
    /// Paints one of the cards into a slot, with the seqlock around it.
    /// </summary>
    private static void WriteCard(Span<byte> section, CameraCanvas canvas, int slot, CameraCard card)
    {
        ref ulong seq = ref SectionAccess.U64(section, CameraSectionLayout.SlotSeqOffset(canvas.Index, slot));
        ulong filing = seq | 1;

        // A reader could be reading this very slot, so the sequence is made odd
        // first — the same order the live path uses.
        Volatile.Write(ref seq, filing);
        Interlocked.MemoryBarrier();

        // The card is drawn straight into the slot's plane at the canvas's width and height.
        CameraCards.Render(card, canvas.Width, canvas.Height, section.Slice(canvas.SlotOffset(slot), canvas.Nv12Bytes));

        // A card carries no stamp.
        SectionAccess.U64(section, CameraSectionLayout.SlotQpcOffset(canvas.Index, slot)) = 0;

        Interlocked.MemoryBarrier();
        Volatile.Write(ref seq, filing + 1);
    }

    private void StoreHeartbeat(Span<byte> section)
    {
        // Now() never returns zero, which a reader takes as a heartbeat that was
        // never written.
        Volatile.Write(ref SectionAccess.U64(section, CameraSectionLayout.OffHeartbeatQpc), Now());
    }

    private static void BumpGeneration(Span<byte> section)
    {
        ref ulong generation = ref SectionAccess.U64(section, CameraSectionLayout.OffGeneration);
        // A plain increment, made only under the writer's lock.
        generation++;
    }

    private ulong Now()
    {
        // A clock reading of 0 or below becomes 1, so no stamp or heartbeat from this writer is
        // ever zero.
        return (ulong)Math.Max(1, _clock.GetTimestamp());
    }

    private long Elapsed(long since)
    {
        // Zero means there is nothing to measure from, so an unset time never counts as elapsed.
        if (since == 0)
        {
            return 0;
        }

        // Ticks are scaled to milliseconds before dividing: 25,000,000 ticks at 10,000,000 per
        // second gives 2,500.
        return (_clock.GetTimestamp() - since) * 1000 / _clock.TimestampFrequency;
    }
}
