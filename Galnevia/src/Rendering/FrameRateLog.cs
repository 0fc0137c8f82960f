/*
 * Groups per-stream frame-rate reports into periods of at least five seconds within a session and
 * writes one log line for a period only when changes were missed in it. Observe keeps one Window
 * per stream id, adding up rate samples, missed changes and silent seconds. When a period reaches
 * five seconds it may log, then starts a fresh Window at the same timestamp. ReasonText and
 * ShortfallText turn the report's enums into words for that line.
 */
using System.Diagnostics;
using Galnevia.Client.Core;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Client.Rendering;

/// <summary>
/// Records how fast each remote monitor's frames actually reach this PC.
///
/// One line per period of at least five seconds and per monitor that missed
/// changes in it, next to what explains the rate: the shortfall, the reason
/// the target was set where it was, and where the frames were counted.
/// </summary>
internal sealed class FrameRateLog
{
    private readonly ILogger? _log;
    /// <summary>
    /// Optional clock in Stopwatch ticks; Stopwatch.GetElapsedTime below reads it at Stopwatch
    /// frequency, so it has to use that unit.
    /// </summary>
    private readonly Func<long>? _timestamp;
    /// <summary>
    /// Keyed by stream id, with one open period per monitor; cleared whenever the session id
    /// changes.
    /// </summary>
    private readonly Dictionary<byte, Window> _windows = new();
    private string _session = string.Empty;

    public FrameRateLog(ILogger? log, Func<long>? timestamp = null)
    {
        _log = log;
        _timestamp = timestamp;
    }

    /// <summary>
    /// Adds one report to the current period of each stream and writes the
    /// period out once it is long enough.
    /// </summary>
    public void Observe(string sessionId, RemoteSessionStatistics statistics)
    {
        // Without a log to write to this has nothing to do, not even bookkeeping.
        if (_log is null) return;
        if (_session != sessionId)
        {
            // A new connection starts new periods.
            _session = sessionId;
            _windows.Clear();
        }
        long now = _timestamp?.Invoke() ?? Stopwatch.GetTimestamp();

        foreach (RemoteStreamStatistics stream in statistics.Streams)
        {
            if (!_windows.TryGetValue(stream.StreamId, out Window? window))
                _windows[stream.StreamId] = window = new Window(now);

            // A report without a rate still adds its missed changes and silence, but the mean
            // divides only by the reports that had a rate.
            if (stream.FrameRate is double rate)
            {
                window.Samples++;
                window.Total += rate;
                window.Lowest = Math.Min(window.Lowest, rate);
            }
            window.ChangesMissed += stream.ChangesMissed;
            window.ChangesMissedBeforeSink += stream.ChangesMissedBeforeSink;
            window.SilentSeconds += stream.SilentSeconds;

            // Measured from the period's first report; reports at 0, 2, 4 and 6 s close the period
            // at 6 s with four samples.
            double seconds = Stopwatch.GetElapsedTime(window.Start, now).TotalSeconds;
            if (seconds >= 5)
            {
                // A period with no rate samples or no missed changes is dropped without a line.
                if (window.Samples > 0 && window.ChangesMissed > 0)
                {
                    // Target rate, shortfall, reason and counting place come from the report that
                    // closes the period, not from the whole period.
                    _log.LogInformation(
                        "Frame rate of session {SessionId}, monitor {MonitorId}: {FrameRate:F0} of {TargetRate} fps on average over {Seconds:F1} s, lowest {FrameRateLowest:F0}; {ChangesMissed} changes missed, {ChangesMissedBeforeSink} of them before this PC got them, {SilentSeconds:F1} s without a word of the stream; mostly {Shortfall}; the target {TargetReason}; counted {CountedWhere}",
                        sessionId, stream.StreamId, window.Total / window.Samples, stream.TargetRate, seconds,
                        window.Lowest, window.ChangesMissed, window.ChangesMissedBeforeSink, window.SilentSeconds,
                        ShortfallText(stream.Shortfall), ReasonText(stream.TargetReason),
                        stream.CountedOnScreen ? "on the screen" : "where the pictures are handed over");
                }

                // Replaced after every period, logged or not, so no count carries over into the
                // next.
                _windows[stream.StreamId] = new Window(now);
            }
        }
    }

    private static string? ReasonText(RateReason reason)
    {
        var parts = new List<string>();
        string? stage = reason.Stage switch
        {
            SlowStage.CaptureOnProcessor => "capture on the processor",
            SlowStage.CaptureOnCard => "capture on the card",
            SlowStage.PreparationOnProcessor => "preparation on the processor",
            SlowStage.EncodingOnProcessor => "encoding on the processor",
            SlowStage.EncodingOnCard => "encoding on the card",
            _ => null
        };
        // Only the stages named above add text; any other stage adds nothing.
        if (stage is not null) parts.Add("slowest " + stage);
        if (reason.Held == RateHold.ThisPc) parts.Add("held for this pc");
        if (reason.Held == RateHold.ClientDecoder) parts.Add("held for the client decoder");
        if (reason.SoftwareCap) parts.Add("software cap");
        // Null when no stage, hold or cap applies.
        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }

    private static string? ShortfallText(StreamShortfall shortfall) => shortfall switch
    {
        StreamShortfall.NoLink => "no-link",
        StreamShortfall.StreamSilent => "stream-silent",
        StreamShortfall.NetworkLoss => "network-loss",
        StreamShortfall.Delivery => "delivery",
        StreamShortfall.Pc => "pc",
        StreamShortfall.Decoding => "decoding",
        StreamShortfall.Display => "display",
        _ => null
    };

    private sealed class Window
    {
        public Window(long start) => Start = start;

        public long Start { get; }
        public int Samples { get; set; }
        public double Total { get; set; }
        /// <summary>
        /// Starts at infinity so the first sample becomes the lowest.
        /// </summary>
        public double Lowest { get; set; } = double.PositiveInfinity;

        /// <summary>Changes missed within this period.</summary>
        public long ChangesMissed { get; set; }
        // Of those, the ones missed before this PC got them.
        public long ChangesMissedBeforeSink { get; set; }

        /// <summary>Seconds within this period without a word of the stream.</summary>
        public double SilentSeconds { get; set; }
    }
}
