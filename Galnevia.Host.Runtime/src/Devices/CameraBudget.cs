/*
 * Turns a negotiated camera answer into four rate-limit values: a frame rate and frame burst, and
 * a byte rate and byte burst.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Devices
{
    /// <summary>
    /// The budget of on-demand camera frames: raw samples ride guaranteed (src/db/09, AR Error handling) behind a short backlog,
    /// so a client that cannot take a stated format — or keeps asking including one already
    /// sent — must be cut off at a rate it ignores, not appeased per claim: a fresh capture for
    /// an item a client already holds is sent again, indistinguishable from progress until the
    /// tap drowns on it, and a split budget never bounds that by the bytes delivered. Frames
    /// share one budget instead (src/db/card.md → Diagnostic sources AR Robustness AR Device and client
    /// sessions): the item is drained whether
    /// it is sent or dropped, and a small minimum frame always gets through.
    /// </summary>
    // Frames the item may
    // send: the claimed rate and the guaranteed transport contract's
    // latency, with headroom for the tick that paces them

    // A second of the stated format out
    // and then some, so an honest client's bursts pass while a stuck one
    // fills the bucket and ends here — the size follows the answer
    // (src/db/card.md → Video delivery)

    // Guaranteed samples are the whole contract
    // (src/db/card.md → Device and client sessions), so the byte rate has no cap
    // but the client's own — 4× the claim, the magnitude the frame rate takes
    internal readonly record struct CameraBudget(
        double FramesPerSecond, double FrameBurst, double BytesPerSecond, double ByteBurst)
    {
        /// <summary>
        /// Worked example: 30 fps at 2000 kbps gives 37.5 frames/s, a burst of 30 frames, 1,000,000
        /// bytes/s, and a byte burst equal to the larger of that and largestFrameBytes.
        /// </summary>
        public static CameraBudget For(CameraAnswerParameters answer, int largestFrameBytes)
        {
            // Fractional rates are truncated, and rates below 1, including zero, become 1 fps; the
            // frame burst never drops below 4.
            int fps = Math.Max(1, (int)answer.Fps);
            // The bitrate is floored at 100 kbps, converted from kilobits to bytes, and multiplied
            // by 4. The byte burst is always large enough to pass the largest frame in one piece.
            double bytesPerSecond = Math.Max(100, answer.BitrateKbps) * 1000.0 / 8.0 * 4;
            return new CameraBudget(
                fps * 1.25,
                Math.Max(4, fps),
                bytesPerSecond,
                Math.Max(bytesPerSecond, largestFrameBytes));
        }
    }
}
