/*
 * Keeps lock-guarded counts of frames shown, frames the host skipped, and numbering restarts, all
 * worked out from a stream of 16-bit change numbers. Shown, Rebase and Snapshot each take the same
 * lock, so they may be called from different threads, and a snapshot never mixes counts from
 * before and after an update. FrameRate is a separate pure helper that turns a missed count into a
 * corrected rate.
 */
using System.Threading;

namespace Galnevia.Client.Core;

// Counts frames it never sees
//
// Frames carry a 16-bit change number. A gap means the host dropped frames in
// between, so the client counts them rather than showing a frame rate that the
// network has taken out. A jump too large to be a gap is counted as a restart
// of the numbering, a new epoch.
public sealed class ChangeTally
{
    // The most a change number is allowed to move on and still count as a gap;
    // anything further is taken for a restart
    public const int LargestGap = 32_767;

    private readonly Lock _gate = new();
    private long _shown;
    private long _missed;
    private long _epoch;
    /// <summary>
    /// Null before the first frame and after Rebase, so the frame that follows counts nothing as
    /// missed.
    /// </summary>
    private ushort? _last;

    // Records a change number as shown, counting any numbers skipped since the last one
    public void Shown(ushort change)
    {
        using (_gate.EnterScope())
        {
            if (_last is ushort last)
            {
                // The subtraction wraps, so a rollover still reads as a short gap: last 65535 and
                // change 1 give a gap of 2, which is one missed frame.
                ushort gap = (ushort)(change - last);
                if (gap == 0)
                    return; // A resend of a frame already on screen
                // A number behind the last one wraps to a large gap, for example last 100 and
                // change 99 give 65535, so it is counted as an epoch and never as missed frames.
                if (gap > LargestGap)
                    _epoch++; // A gap this large is a restart
                else
                    _missed += gap - 1; // Every number skipped over is a frame the host dropped
            }

            _last = change;
            _shown++;
        }
    }

    // Forget the last change number so the next one starts afresh
    public void Rebase()
    {
        using (_gate.EnterScope())
        {
            if (_last is null)
                return; // Nothing has been shown yet, so there is nothing to forget

            _last = null;
            _epoch++; // The next number starts a new epoch
        }
    }

    /// <summary>
    /// Copies the four fields under the lock, so the counts come from one moment.
    /// </summary>
    public ChangeTallySnapshot Snapshot()
    {
        using (_gate.EnterScope())
            return new ChangeTallySnapshot(_shown, _missed, _epoch, _last);
    }

    // The rate with the missed frames per second taken off, kept between zero
    // and the rate itself
    public static double FrameRate(int rate, long missed, double seconds)
        => rate <= 0 ? 0 : Math.Clamp(rate - (missed / Math.Max(seconds, 0.001)), 0, rate);
}
