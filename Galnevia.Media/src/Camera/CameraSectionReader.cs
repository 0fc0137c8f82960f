/*
 * Copies the picture that one of two canvases currently presents out of a shared memory section
 * into a caller's NV12 buffer, or paints a black frame and says why. Read checks its arguments
 * first. CheckHeader then checks the section's anchor, layout, clock rate and heartbeat, and hands
 * back the presented slot. A loop of up to three copies follows, each bracketed by reads of the
 * slot's sequence, with IsFreshStamp rejecting live frames whose stamp is too old or too far
 * ahead. The only state kept between calls is when the current run of torn reads began, which
 * decides between a skipped and a black result.
 */
using System.Buffers.Binary;

namespace Galnevia.Media.Camera;

/// <summary>
/// Takes a picture out of the camera section.
/// </summary>
/// <remarks>
/// The reader reads the seqlock of the slot the table currently names, copies the
/// picture, and reads the seqlock again. It makes three tries. When all three catch
/// the writer inside a copy, it fills the black frame and reports the read as
/// skipped, until the tearing has lasted longer than a second.
/// </remarks>
public sealed class CameraSectionReader
{
    /// <summary>
    /// A stamp may be up to 100 ms ahead of this clock; at a frequency of 10,000,000 ticks per
    /// second that is 1,000,000 ticks.
    /// </summary>
    private const long FutureToleranceMs = 100;

    /// <summary>
    /// Each try rereads the table and the slot's sequence, so three tries are three chances to land
    /// between the writer's copies.
    /// </summary>
    private const int TornRetries = 3;

    private readonly ReadOnlyMemory<byte> _memory;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Timestamp of the first read in the current unbroken run of torn reads, or zero when the last
    /// read ended any other way; every return that is not torn resets it.
    /// </summary>
    private long _tornSince;

    public CameraSectionReader(ReadOnlyMemory<byte> section, TimeProvider? clock = null)
    {
        _memory = section;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Invoked after each copy of the frame, with the number of the try, before the
    /// seqlock is read again.
    /// </summary>
    internal Action<int>? AfterCopy { get; set; }

    /// <summary>
    /// Reads one canvas into <paramref name="nv12"/>.
    /// </summary>
    /// <param name="canvas">The canvas, 0 or 1.</param>
    /// <param name="nv12">A buffer of the canvas's picture size.</param>
    /// <remarks>
    /// <see cref="CameraReadOutcome.Invalid"/> is the only outcome without a frame in
    /// <paramref name="nv12"/> — the arguments were wrong.
    /// </remarks>
    public CameraReadResult Read(int canvas, Span<byte> nv12)
    {
        // The uint cast turns a negative canvas into a huge value, so -1 fails the same test as 2,
        // and this happens before Canvases is indexed.
        if ((uint)canvas >= 2 || nv12.Length != CameraSectionLayout.Canvases[canvas].Nv12Bytes)
        {
            return new CameraReadResult(CameraReadOutcome.Invalid, CameraBlackReason.None, -1);
        }

        CameraCanvas geometry = CameraSectionLayout.Canvases[canvas];
        // Taken once, this timestamp serves both the heartbeat check and the start of a torn run.
        long now = _clock.GetTimestamp();
        long frequency = _clock.TimestampFrequency;

        if (_memory.Length < CameraSectionLayout.SectionBytes)
        {
            return Black(geometry, nv12, CameraBlackReason.NoSection, -1);
        }

        ReadOnlySpan<byte> section = _memory.Span;

        // Any header fault is reported before a slot is looked at; on success present holds the
        // slot the canvas's table entry named when the header was read.
        CameraBlackReason blocked = CheckHeader(section, geometry, now, frequency, out uint present);
        if (blocked != CameraBlackReason.None)
        {
            _tornSince = 0;
            return Black(geometry, nv12, blocked, -1);
        }

        int entry = CameraSectionLayout.CanvasEntryOffset(canvas);

        for (int attempt = 0; attempt < TornRetries; attempt++)
        {
            if (attempt > 0)
            {
                // The writer may have moved the table while the frame was copied,
                // so a retry reads which slot is presented again.
                present = SectionAccess.ReadU32(section, entry + CameraSectionLayout.CanvasOffPresentSlot);
            }

            // A slot number at or past SlotCount cannot be used to index the section, so it is
            // reported as BadSlot along with the raw number.
            if (present >= CameraSectionLayout.SlotCount)
            {
                _tornSince = 0;
                return Black(geometry, nv12, CameraBlackReason.BadSlot, (int)present);
            }

            int slot = (int)present;
            int seqOffset = CameraSectionLayout.SlotSeqOffset(canvas, slot);
            // An even, non-zero sequence means no write is open on the slot; the same value must
            // be read again after the copy.
            ulong before = SectionAccess.ReadU64(section, seqOffset);

            if (before == 0)
            {
                // A slot the writer never wrote.
                _tornSince = 0;
                return Black(geometry, nv12, CameraBlackReason.NeverWritten, slot);
            }

            // An odd sequence means the writer is inside this slot, so the try is spent without
            // copying.
            if ((before & 1) != 0)
            {
                continue;
            }

            // A live frame must be young enough to still be the writer's.
            if (CameraSectionLayout.IsLiveSlot(slot)
                && !IsFreshStamp(SectionAccess.ReadU64(section, CameraSectionLayout.SlotQpcOffset(canvas, slot)), _clock.GetTimestamp(), frequency))
            {
                _tornSince = 0;
                return Black(geometry, nv12, CameraBlackReason.StaleFrame, slot);
            }

            int plane = geometry.SlotOffset(slot);
            // The copy may race the writer; only the sequence check below decides whether it is
            // kept.
            section.Slice(plane, geometry.Nv12Bytes).CopyTo(nv12);
            AfterCopy?.Invoke(attempt);

            // Keeps the reads of the copy from moving past the second read of the sequence, which
            // would let a torn copy pass the check.
            Interlocked.MemoryBarrier();

            ulong after = SectionAccess.ReadU64(section, seqOffset);
            // A changed sequence means a write started, or started and finished, during the copy;
            // for example 4 before and 5 or 6 after.
            if (after != before)
            {
                continue;
            }

            // Fresh for a live slot, Card for any other slot.
            _tornSince = 0;
            return new CameraReadResult(
                CameraSectionLayout.IsLiveSlot(slot) ? CameraReadOutcome.Live : CameraReadOutcome.Card,
                CameraBlackReason.None,
                slot);
        }

        // The first all-torn read starts the run; later ones keep the original start, so the run's
        // length is measured across calls.
        if (_tornSince == 0)
        {
            _tornSince = now;
        }

        CameraReadResult black = Black(geometry, nv12, CameraBlackReason.Torn, -1);
        // One second in ticks: at 10,000,000 ticks per second, a run that began 12,000,000 ticks
        // ago lingers and one that began 5,000,000 ticks ago does not.
        bool lingering = now - _tornSince > 1_000 * frequency / 1000;

        // Tearing that has lasted over a second is reported as black; a shorter run
        // is reported as skipped.
        return lingering ? black : black with { Outcome = CameraReadOutcome.Skipped };
    }

    /// <summary>
    /// Checks the anchor, the section's geometry, the clock and the heartbeat. The
    /// generation is not compared.
    /// </summary>
    private static CameraBlackReason CheckHeader(ReadOnlySpan<byte> section, CameraCanvas canvas, long now, long frequency, out uint present)
    {
        // Set first, so the out value is defined on every early return.
        present = 0;

        // The anchor is checked before anything else, so a section the writer is rewriting or has
        // retired stops here.
        if (SectionAccess.ReadU32(section, CameraSectionLayout.OffMagic) != CameraSectionLayout.Magic)
        {
            return CameraBlackReason.BadMagic;
        }

        if (SectionAccess.ReadU16(section, CameraSectionLayout.OffVersion) != CameraSectionLayout.ProtocolVersion)
        {
            return CameraBlackReason.BadVersion;
        }

        // These fields, offset 20 included, must match what the writer's Initialize stores.
        if (SectionAccess.ReadU16(section, CameraSectionLayout.OffHeaderBytes) != CameraSectionLayout.HeaderBytes
            || SectionAccess.ReadU32(section, CameraSectionLayout.OffCanvasCount) != 2
            || SectionAccess.ReadU32(section, 20) != 1)
        {
            return CameraBlackReason.BadLayout;
        }

        int entry = CameraSectionLayout.CanvasEntryOffset(canvas.Index);
        bool geometry = SectionAccess.ReadU32(section, entry + CameraSectionLayout.CanvasOffWidth) == (uint)canvas.Width
            && SectionAccess.ReadU32(section, entry + CameraSectionLayout.CanvasOffHeight) == (uint)canvas.Height
            && SectionAccess.ReadU32(section, entry + CameraSectionLayout.CanvasOffStrideY) == (uint)canvas.StrideY
            && SectionAccess.ReadU32(section, entry + CameraSectionLayout.CanvasOffSlotBytes) == (uint)canvas.SlotBytes
            && SectionAccess.ReadU32(section, entry + CameraSectionLayout.CanvasOffFirstSlot) == (uint)canvas.FirstSlot;

        // The whole slot area must fit in the mapped section, so the slices taken later stay in
        // bounds.
        if (!geometry || canvas.FirstSlot + (long)CameraSectionLayout.SlotCount * canvas.SlotBytes > section.Length)
        {
            return CameraBlackReason.BadLayout;
        }

        // The writer stores its own TimestampFrequency here; stamps and heartbeats are only
        // comparable when both sides count ticks at the same rate.
        if (SectionAccess.ReadU64(section, CameraSectionLayout.OffQpcFrequency) != (ulong)frequency)
        {
            return CameraBlackReason.BadClock;
        }

        ulong heartbeat = SectionAccess.ReadU64(section, CameraSectionLayout.OffHeartbeatQpc);
        if (heartbeat == 0)
        {
            return CameraBlackReason.Stale;
        }

        // A heartbeat past long.MaxValue would turn the subtraction below negative
        // and read as fresh; it can only come from a writer that reads the wrong clock.
        if (heartbeat > long.MaxValue)
        {
            return CameraBlackReason.BadClock;
        }

        // At 10,000,000 ticks per second, a heartbeat 15,000,000 ticks old is past the
        // 10,000,000-tick limit and reads as Stale.
        long age = now - (long)heartbeat;
        if (age > 1_000 * frequency / 1000)
        {
            return CameraBlackReason.Stale;
        }

        // A tolerance lets a heartbeat a tick or two ahead through; one far ahead
        // comes from a writer stamping with a different clock.
        if (age < -(FutureToleranceMs * frequency / 1000))
        {
            return CameraBlackReason.BadClock;
        }

        present = SectionAccess.ReadU32(section, entry + CameraSectionLayout.CanvasOffPresentSlot);
        return CameraBlackReason.None;
    }

    /// <summary>
    /// Whether a slot stamp names a frame that is still current — young enough to
    /// be the writer's and not in the future.
    /// </summary>
    private static bool IsFreshStamp(ulong stamp, long now, long frequency)
    {
        // Zero is what the writer leaves on a wiped slot or a card, and a stamp past long.MaxValue
        // would turn negative when cast.
        if (stamp == 0 || stamp > long.MaxValue)
        {
            return false;
        }

        long age = now - (long)stamp;

        // The window runs from 100 ms ahead to three seconds old: at 10,000,000 ticks per second,
        // ages from -1,000,000 to 30,000,000 ticks pass.
        return age <= 3_000 * frequency / 1000 && age >= -(FutureToleranceMs * frequency / 1000);
    }

    /// <summary>
    /// Fills <paramref name="nv12"/> with the canvas's black frame and says why.
    /// </summary>
    /// <remarks>
    /// The black frame is Y 16 with neutral chroma.
    /// </remarks>
    private static CameraReadResult Black(CameraCanvas canvas, Span<byte> nv12, CameraBlackReason reason, int slot)
    {
        // Everything before UvOffset is the Y plane and everything from it on is the interleaved
        // chroma, so a buffer of the canvas's picture size is filled completely.
        nv12[..canvas.UvOffset].Fill(16);
        nv12[canvas.UvOffset..].Fill(128);

        return new CameraReadResult(CameraReadOutcome.Black, reason, slot);
    }
}
