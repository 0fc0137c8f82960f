/*
 * Turns the receiver's link reports into a loss ratio over the last few intervals, a lossy flag
 * with hysteresis, and a parity share for error correction. Take is the only method that builds a
 * new view, while View and Describe read it and zero out numbers that have gone stale by the
 * clock. HeldBack records deliberate drops, which Take then subtracts from the next reports while
 * its window lasts. All state sits under one lock, and the clock is injectable for tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime;

/// <summary>The link-weather tuning for the link judge.</summary>
public sealed record LinkJudgeOptions
{
    /// <summary>
    /// Compared with &gt;=, so a windowed loss of exactly 0.005 (0.5 %) already counts toward
    /// turning lossy on.
    /// </summary>
    public double LossyAbove { get; init; } = 0.005;
    public int DamagedAbove { get; init; } = 2;

    /// <summary>
    /// Seconds of reports with no missing chunks and no damage before the lossy flag may clear.
    /// </summary>
    public double CleanSeconds { get; init; } = 60;

    /// <summary>
    /// Minimum seconds between two changes of the lossy flag, in either direction.
    /// </summary>
    public double LeastStateSeconds { get; init; } = 20;
    public double ParitySeconds { get; init; } = 10;
    /// <summary>
    /// Windowed loss times this gives the parity share: a loss of 0.02 gives 0.06 before the floor
    /// and cap are applied.
    /// </summary>
    public double ParityFactor { get; init; } = 3;
    /// <summary>
    /// Parity floor for each step: 1/32 (about 3.1 %) at zero steps, and 4/32 (12.5 %) at three
    /// steps.
    /// </summary>
    public double LeastParityShare { get; init; } = 1.0 / 32;
    /// <summary>
    /// Cap on the step count. Lossy can only turn on once the steps have reached it, so a value of
    /// 0 drops that condition.
    /// </summary>
    public int ParitySteps { get; init; } = 3;
    public double ParityStepSeconds { get; init; } = 30;
    public double MostParityShare { get; init; } = 0.5;
    /// <summary>
    /// Number of reports in the loss window. Values below 1 act as 1.
    /// </summary>
    public int Window { get; init; } = 3;

    public double FreshSeconds { get; init; } = 3;

    public double ForgiveSeconds { get; init; } = 6;
}

/// <summary>The judged picture of the link after one feedback interval, for the host's encoder and its presentation.</summary>
public readonly record struct LinkView(bool Fresh, double Loss, int QueueMs, int Damaged,
    int RoundTripMs, bool Lossy, double ParityShare)
{
    /// <summary>Whether the interval carried video: chunks were expected and a delay was measured.</summary>
    public bool HasVideoSamples { get; init; }
}

/// <summary>The host side's read of the link: it folds the receiver's feedback intervals into a smoothed view for the encoder and the presentation, with hysteresis and a freshness timeout that puts the overhead back off when feedback stops.</summary>
public sealed class LinkJudge
{
    readonly object _gate = new();
    readonly LinkJudgeOptions _options;
    readonly Func<double> _clock;
    /// <summary>
    /// Holds one expected/received pair per report. The two sums below always equal the totals of
    /// the queue, so the ratio needs no rescan.
    /// </summary>
    readonly Queue<(long Expected, long Received)> _window = new();
    long _windowExpected;
    long _windowReceived;
    /// <summary>
    /// Negative infinity makes every "within N seconds" check fail and every "at least N seconds"
    /// check pass until the first real mark.
    /// </summary>
    double _lastReportAt = double.NegativeInfinity;
    double _lastLossAt = double.NegativeInfinity;
    double _stateSince = double.NegativeInfinity;

    /// <summary>
    /// Null while the latest report was troubled. Otherwise it is the time of the first clean
    /// report in the current run.
    /// </summary>
    double? _cleanSince;
    LinkView _view;
    int _reports;

    int _paritySteps;
    double _parityStepAt = double.NegativeInfinity;
    long _forgivenPictures;
    long _forgivenChunks;
    double _forgiveUntil = double.NegativeInfinity;

    public LinkJudge(LinkJudgeOptions? options = null, Func<double>? clockSeconds = null)
    {
        _options = options ?? new LinkJudgeOptions();
        _clock = clockSeconds ?? (static () => Stopwatch.GetElapsedTime(0).TotalSeconds);
    }

    /// <summary>The number of reports taken since construction or the last reset.</summary>
    public int Reports => Volatile.Read(ref _reports);

    /// <summary>Returns to the state before the first report: no loss state, window, clock marks, counter or parity steps.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _window.Clear();
            _windowExpected = _windowReceived = 0;
            _lastReportAt = double.NegativeInfinity;
            _lastLossAt = double.NegativeInfinity;
            _stateSince = double.NegativeInfinity;
            _cleanSince = null;
            _view = default;
            _reports = 0;

            _paritySteps = 0;
            _parityStepAt = double.NegativeInfinity;
            _forgivenPictures = 0;
            _forgivenChunks = 0;
            _forgiveUntil = double.NegativeInfinity;
        }
    }

    /// <summary>Registers pictures and chunks the encoder held back on purpose. Within the forgive window they are taken off the damage and loss of the next reports.</summary>
    public void HeldBack(int pictures, int chunks)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pictures);
        ArgumentOutOfRangeException.ThrowIfNegative(chunks);
        lock (_gate)
        {
            var refreshed = this._clock();
            // Counts whose window has lapsed are dropped before new ones are added. Each call
            // extends the window for all pending counts.
            if (refreshed > this._forgiveUntil)
            {
                this._forgivenPictures = 0;
                this._forgivenChunks = 0;
            }
            this._forgivenPictures += pictures;
            this._forgivenChunks += chunks;
            this._forgiveUntil = refreshed + this._options.ForgiveSeconds;
        }
    }

    /// <summary>The latest view as of now. Past the freshness window, loss, queue and damage read zero; past the parity window, the parity share is off.</summary>
    public LinkView View
    {
        get
        {
            lock (_gate)
            {
                var clock = _clock();
                // Freshness only masks what is returned; the stored view is left unchanged.
                var fresh = clock - _lastReportAt <= _options.FreshSeconds;
                var parity = clock - _lastLossAt <= _options.ParitySeconds ? _view.ParityShare : 0;
                var held = _view;

                return held with { Fresh = fresh, ParityShare = parity, Loss = fresh ? _view.Loss : 0, QueueMs = fresh ? _view.QueueMs : 0, Damaged = fresh ? _view.Damaged : 0 };
            }
        }
    }

    /// <summary>The last decided lossy state, kept even after feedback stops.</summary>
    public bool Lossy
    {
        get { lock (_gate) return _view.Lossy; }
    }

    /// <summary>Folds one feedback report into the window, updates the parity steps and the lossy state with hysteresis, and returns the new view.</summary>
    public LinkView Take(LinkReportMessage report)
    {
        ArgumentNullException.ThrowIfNull(report);
        lock (_gate)
        {
            var clock = _clock();
            _reports++;
            _lastReportAt = clock;
            // Forgiveness that has expired is cleared before this report uses any of it.
            if (clock > this._forgiveUntil)
            {
                this._forgivenPictures = 0;
                this._forgivenChunks = 0;
            }
            long expected = report.ChunksExpected;
            // Only chunks that are really missing can be forgiven. With 100 expected, 90 received
            // and 15 pending, 10 are forgiven and 5 stay for later reports.
            var forgivenChunks = Math.Min(this._forgivenChunks, expected - Math.Min(report.ChunksReceived, expected));
            var forgivenPictures = Math.Min(this._forgivenPictures, report.FramesDamaged);
            this._forgivenChunks -= forgivenChunks;
            this._forgivenPictures -= forgivenPictures;
            var received = Math.Min(report.ChunksReceived, expected) + forgivenChunks;
            var damaged = (int)(report.FramesDamaged - forgivenPictures);

            _window.Enqueue((expected, received));
            _windowExpected += expected;
            _windowReceived += received;

            // Drop the oldest intervals beyond the window, keeping at least one.
            while (_window.Count > Math.Max(1, _options.Window))
            {
                var oldest = _window.Dequeue();
                _windowExpected -= oldest.Expected;
                _windowReceived -= oldest.Received;
            }
            // A window summing 300 expected and 294 received gives 0.02. An empty expected total
            // gives 0, not a division by zero.
            double ratio = _windowExpected > 0
                    ? Math.Clamp(1 - (double)_windowReceived / _windowExpected, 0, 1)
                    : 0;

            // Trouble is judged from this report alone, not from the window.
            bool troubled = received < expected || damaged > 0;
            // Uses the loss mark from before this report, because the mark is updated below.
            // Damage climbs a step only when it follows an earlier loss within ParitySeconds.
            var wetWidow = clock - _lastLossAt <= _options.ParitySeconds;
            if (damaged > 0 && wetWidow)
            {
                if (_paritySteps < Math.Max(0, _options.ParitySteps)) _paritySteps++;
                _parityStepAt = clock;
            }
            else if (_paritySteps > 0 && clock - _parityStepAt >= _options.ParityStepSeconds)
            {
                _paritySteps--;
                _parityStepAt = clock;
            }
            // Mark the last loss, or when the link went clean.
            if (troubled) { _lastLossAt = clock; _cleanSince = null; }
            else _cleanSince ??= clock;

            var lossy = _view.Lossy;
            var held = clock - _stateSince >= _options.LeastStateSeconds;
            var steady = _paritySteps >= Math.Max(0, _options.ParitySteps);
            // Turning on needs the dwell time, full parity steps, and either the loss threshold or
            // enough damaged frames in this report.
            if (!lossy && held && steady && (ratio >= _options.LossyAbove || damaged >= _options.DamagedAbove))
            { lossy = true; _stateSince = clock; }

            else if (lossy && held && _cleanSince is { } since && clock - since >= _options.CleanSeconds)
            { lossy = false; _stateSince = clock; }

            // At two steps the floor is 3/32 = 0.09375, never above MostParityShare.
            var least = Math.Min(_options.LeastParityShare * (1 + _paritySteps), _options.MostParityShare);
            // A troubled report has just set the loss mark, so parity is nonzero for it. Loss of
            // 0.02 with two steps gives 0.06, which is raised to 0.09375.
            var parity = clock - _lastLossAt <= _options.ParitySeconds
                    ? Math.Clamp(ratio * _options.ParityFactor, least, _options.MostParityShare)
                    : 0;

            _view = new LinkView(Fresh: true, ratio, report.QueueMs, damaged, report.RoundTripMs, lossy, parity)
            { HasVideoSamples = report.ChunksExpected > 0 && report.DelayMs > 0 };
            return _view;
        }
    }

    /// <summary>A one-line summary of the current view for logs, in the invariant culture.</summary>
    public string Describe()
    {
        // Goes through View, so stale loss, queue and damage print as zero.
        var held = View;
        return FormattableString.Invariant($"loss {held.Loss * 100:0.##} %, queue {held.QueueMs} ms, {held.Damaged} damaged, round trip {held.RoundTripMs} ms, {(held.Lossy ? "lossy" : "clean")}, parity {held.ParityShare * 100:0.#} %");
    }
}
