/*
 * Keeps, across all window render threads, the worst upload and draw times of the last one to two
 * seconds and the time of the last draw. Note records each draw and Describe formats the worst
 * values in milliseconds. Both first roll the buckets, so stale maxima drop out.
 */
using System.Diagnostics;
using System.Globalization;

namespace Galnevia.Client.Rendering;

/// <summary>
/// How long the longest picture took to be made ready to draw, and how long the longest draw and
/// present took, recently - over every window. Each value is the longest of the last second or
/// two, because a single picture speaks of nothing and an average hides the one that hurt.
/// The measuring happens on whatever thread drew, hence the lock; nothing is called from inside it.
/// </summary>
internal static class RenderTimes
{
    private static readonly object Gate = new();
    private static long _bucketStart;
    private static long _upload;
    private static long _draw;
    private static long _uploadBefore;
    private static long _drawBefore;
    /// <summary>
    /// Written outside the lock with Interlocked, so LastDrawnAt needs no lock.
    /// </summary>
    private static long _lastDrawnAt;

    /// <summary>
    /// When the last picture was drawn, in Stopwatch ticks: zero when nothing has been.
    /// </summary>
    public static long LastDrawnAt => Interlocked.Read(ref _lastDrawnAt);

    public static void Note(long uploadTicks, long drawTicks)
    {
        var now = Stopwatch.GetTimestamp();
        Interlocked.Exchange(ref _lastDrawnAt, now);
        lock (Gate)
        {
            Roll(now);
            _upload = Math.Max(_upload, uploadTicks);
            _draw = Math.Max(_draw, drawTicks);
        }
    }

    public static string Describe()
    {
        // Converts ticks to milliseconds: at a frequency of 10,000,000, 25,000 ticks are 2.5 ms.
        double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
        long upload, draw;
        lock (Gate)
        {
            // Rolled here too, so that an old bucket is not reported as recent.
            Roll(Stopwatch.GetTimestamp());
            upload = Math.Max(_upload, _uploadBefore);
            draw = Math.Max(_draw, _drawBefore);
        }
        return string.Create(CultureInfo.InvariantCulture,
            $"the windows: the longest picture made ready to draw {Ms(upload):0.#} ms, the longest draw and present {Ms(draw):0.#} ms in the last seconds");
    }

    /// <summary>
    /// Two buckets of a second each: a new one starts after a second, and the one before is kept
    /// unless more than two seconds have passed.
    /// </summary>
    private static void Roll(long now)
    {
        // Zero means there is no bucket yet; the first call only starts one.
        if (_bucketStart == 0)
        {
            _bucketStart = now;
            return;
        }
        var elapsed = now - _bucketStart;
        if (elapsed < Stopwatch.Frequency)
            return;
        // Example: if a bucket began at 0, a note at 1.5 s keeps its maxima as the previous
        // bucket, while a note at 2.5 s drops them both.
        var recent = elapsed >= 2 * Stopwatch.Frequency;
        _uploadBefore = recent ? 0 : _upload;
        _drawBefore = recent ? 0 : _draw;
        _upload = 0;
        _draw = 0;
        _bucketStart = now;
    }
}
