/*
 * Runs the reader once a second on a background task until disposed, and folds each reading into
 * an immutable History that is swapped into a volatile field, so the bar's thread reads a
 * consistent snapshot without locks. A verdict surfaces through Current only when three
 * consecutive matching readings, spaced within the cadence window, bracket the instant the video
 * was sampled and the newest is still fresh. Dispose cancels the loop and makes Current answer
 * None from then on.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Galnevia.Audio;
using Galnevia.Client.Core.Diagnostics;

namespace Galnevia.Client.Sessions;

/// <summary>
/// The live interface, sampled once a second for the whole session.
/// </summary>
/// <remarks>
/// The history this task keeps is what lets <see cref="LiveNetworkMonitor.History.Current"/>
/// attribute a fault to a frozen picture: the bar asks at the instant video goes still, and the
/// answer has to come from samples taken around that instant and recently enough, so an issue
/// gone by the time the user looks shows nothing.
/// </remarks>
internal sealed class LiveNetworkMonitor : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Func<long> _now;
    /// <summary>
    /// Replaced wholesale by the loop thread; a reader always sees either the old or the new
    /// History, never a half-updated one.
    /// </summary>
    private volatile History _latest = new(Sample: new LiveNetworkSample(), First: -1, Second: -1, Last: -1);
    private int _disposed;

    internal Task Completion { get; }

    /// <summary>Null when there is no peer to judge the interfaces against.</summary>
    [ExcludeFromCodeCoverage]
    public static LiveNetworkMonitor? Start(IPAddress peer, Func<IPAddress, LiveNetworkSample> read)
        => peer is null ? null : new LiveNetworkMonitor(() => read(peer), AudioClock.NowMicros, Task.Delay);

    internal LiveNetworkMonitor(
        Func<LiveNetworkSample> read,
        Func<long> now,
        Func<TimeSpan, CancellationToken, Task> delay)
    {
        _now = now;
        var token = _stop.Token;
        Completion = Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // History records the start timestamp; the end only bounds how long the read
                    // took.
                    var start = now();
                    LiveNetworkSample sample;
                    try
                    {
                        sample = read();
                    }
                    catch (Exception e) when (e is not OutOfMemoryException)
                    {
                        // A throwing reader counts as no issue, which resets the history rather
                        // than stopping the loop.
                        sample = default;
                    }

                    // Checking again after the read keeps a read that outlived Dispose from
                    // publishing.
                    token.ThrowIfCancellationRequested();
                    _latest = _latest.Next(sample, start, now());
                    await delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        });
    }

    /// <summary>The reading as it will look once the user has seen it, or <see cref="LiveNetworkIssue.None"/>.</summary>
    internal LiveNetworkIssue Current(LiveStreamReading video) =>
        Volatile.Read(ref _disposed) is not 0 ? LiveNetworkIssue.None : _latest.Current(video.StartedAtMicros, video.SampledAtMicros, _now());

    public void Dispose()
    {
        // Exchange makes a second Dispose a no-op, so the token source is cancelled and disposed
        // exactly once.
        if (Interlocked.Exchange(ref _disposed, 1) is 0)
        {
            _stop.Cancel();
            _stop.Dispose();
        }
    }

    /// <summary>
    /// The two most recent samples of the same verdict and their extent, folding in nothing.
    /// </summary>
    internal sealed record History(
        LiveNetworkSample Sample = default,
        long First = -1,
        long Second = -1,
        long Last = -1)
    {
        public History Next(LiveNetworkSample sample, long start, long end)
        {
            // A read spanning more than 600_000 clock units, or a negative span, is thrown away
            // along with the history.
            if (sample.Issue is LiveNetworkIssue.None || start < 0 || end - start is < 0 or > 600_000)
            {
                return new History();
            }

            // A weak-Wi-Fi verdict without the adapter it was read from is not evidence.
            if (sample.Issue is LiveNetworkIssue.WeakWifi && string.IsNullOrWhiteSpace(sample.Adapter))
            {
                return new History();
            }

            // Example: with Last 2_000_000 and start 3_000_000, the gap is 1_000_000, inside the
            // window, so (First, Second, Last) shifts to (Second, Last, 3_000_000).
            if (sample == Sample && start - Last is >= 750_000 and <= 1_750_000)
            {
                // After a reset the window is (-1, -1, t0); it takes two more matching readings to
                // fill First, which Current needs to be at or after the epoch start.
                return new History(sample, Second, Last, start);
            }

            // A gap too long to corroborate over or a verdict that changed restarts the window
            // instead of gluing unrelated readings into evidence.
            return new History(sample, -1, -1, start);
        }

        /// <remarks>
        /// The two corroborating samples had to land inside the epoch and on either side of the
        /// reference, and the newest within the sampling cadence: a read that hung proved
        /// diagnostics had stalled, not that the link had recovered.
        /// </remarks>
        public LiveNetworkIssue Current(long epochStart, long videoAt, long now) =>
            epochStart >= 0 && First >= epochStart && Second <= videoAt && videoAt <= Last
            && now - Last is >= 0 and <= 1_750_000 && now - First <= 4_000_000
            ? Sample.Issue
            : LiveNetworkIssue.None;
    }
}
