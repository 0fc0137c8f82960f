/*
 * Turns measured stream periods into rate changes. Next adds each period's seconds to an internal
 * clock and ignores periods during the start grace or a settle wait. It then either passes trouble
 * (client requests, late pictures, queueing or heavy loss) to Trouble for a step down, or counts
 * clean time toward a step up. Every change goes through Move, which resets the clean counters and
 * starts a settle wait. Moves up also pass through MoveUp, so trouble inside the fail window bars
 * the rate reached, and a rate left on link trouble or a client request is retried after the
 * confirm time.
 */
namespace Galnevia.Host.Runtime;

/// <summary>The tuning of an <see cref="AutoCeiling"/>: times in seconds, factors and shares as fractions.</summary>
public sealed record AutoCeilingOptions
{
    /// <summary>Seconds after the start in which no period is judged.</summary>
    public double StartGraceSeconds { get; init; } = 3;

    /// <summary>Time for a move to reach the client; a period starting before it landed is not used.</summary>
    public double SettleSeconds { get; init; } = 2;

    /// <summary>Seconds with nothing wrong and the system keeping up before a rate above the current one is tried.</summary>
    public double CleanSeconds { get; init; } = 10;

    /// <summary>Seconds of nothing wrong before the top rate remembered is tried again.</summary>
    public double ConfirmSeconds { get; init; } = 3;

    /// <summary>Seconds after a move up in which a trouble counts the move as failed and bars the rate tried; this long without trouble at or above a barred rate lifts the bar.</summary>
    public double FailSeconds { get; init; } = 10;

    /// <summary>How long a rate that failed after a move up stays barred; the barring doubles each time the rate fails again, up to <see cref="LongestBarrierSeconds"/>.</summary>
    public double BarrierSeconds { get; init; } = 10;

    /// <summary>The longest a rate repeatedly brought back down stays barred.</summary>
    public double LongestBarrierSeconds { get; init; } = 480;

    /// <summary>The step down on trouble from the system.</summary>
    public double DownFactor { get; init; } = 0.8;

    /// <summary>The step up on <see cref="CleanSeconds"/> of nothing wrong.</summary>
    public double UpFactor { get; init; } = 1.15;

    /// <summary>The fraction of the due pictures a period must have sent to count as keeping up.</summary>
    public double LateShare { get; init; } = 0.93;

    /// <summary>The fraction of the measured rate a period's output must be to count as having been asked of, keeping up or behind.</summary>
    public double PressShare { get; init; } = 0.75;

    /// <summary>The loss, a fraction, at or above which a period counts as link trouble stepped down by <see cref="HardDownFactor"/>.</summary>
    public double HardLoss { get; init; } = 0.1;

    /// <summary>The link's queue at or above which the period counts as link trouble.</summary>
    public int QueueTroubleMs { get; init; } = 50;

    /// <summary>The link's queue at or above which a step down is taken by <see cref="HardDownFactor"/> — about a fifth of a second.</summary>
    public int HardQueueMs { get; init; } = 200;

    /// <summary>The step down applied when the report is over the <see cref="HardLoss"/> or the <see cref="HardQueueMs"/>.</summary>
    public double HardDownFactor { get; init; } = 0.5;

    /// <summary>A step down on link trouble when the output fell short of the measured rate: this share of the output, though never below <see cref="HardDownFactor"/> of the current rate.</summary>
    public double TakenShare { get; init; } = 0.85;
}

/// <summary>One stream period's evidence for the <see cref="AutoCeiling"/> — the clock and each figure are inputs.</summary>
/// <param name="LinkReported">The client reported on the link; keyframe and repair requests then do not count as trouble on their own.</param>
public readonly record struct StreamPeriod(
    double Seconds,
    int FramesDue,
    int FramesSent,
    int KeyframeRequests,
    int Kbps,
    double Loss = 0,
    int QueueMs = 0,
    int RepairRequests = 0,
    bool LinkReported = false);

/// <summary>Moves a stream's measured rate between a lowest and a highest as its countable periods arrive.</summary>
public sealed class AutoCeiling
{
    private readonly AutoCeilingOptions _options;
    /// <summary>
    /// Sum of the seconds of every period given to Next; all windows, bars and settle waits are
    /// measured on it, not on a wall clock.
    /// </summary>
    private double _clock;
    /// <summary>
    /// Clock value before which Next judges nothing; it starts at the start grace and is later
    /// pushed on by Move and Settle.
    /// </summary>
    private double _quietUntil;
    /// <summary>
    /// Seconds of clean periods since the last trouble or move; it gates lifting a bar and retrying
    /// the remembered top rate.
    /// </summary>
    private double _clean;
    /// <summary>
    /// Seconds of clean pressed periods since the last trouble or move, summed even when unpressed
    /// clean periods fall between them; it gates the ordinary step up.
    /// </summary>
    private double _pressed;
    /// <summary>
    /// The barred rate, 0 when none; any rate at or above it is refused while the clock is before
    /// _barrierUntil.
    /// </summary>
    private int _barrierKbps;
    /// <summary>
    /// Length of the current bar; it doubles on each repeat failure and returns to 0 when Next
    /// lifts the bar.
    /// </summary>
    private double _barrierSeconds;
    private double _barrierUntil;
    /// <summary>
    /// Clock of the last actual move up; negative infinity means no move is being judged, so the
    /// fail window never matches.
    /// </summary>
    private double _movedUpAt = double.NegativeInfinity;
    /// <summary>
    /// Highest rate left on link trouble or a client request, 0 when none; it is dropped once the
    /// current rate reaches it.
    /// </summary>
    private int _topKbps;
    /// <summary>
    /// Rate the last move up started from, so a failed move drops back at least that far.
    /// </summary>
    private int _movedUpFrom;

    /// <summary>
    /// Uses the lowest rate as the floor, so link trouble never steps below it.
    /// </summary>
    public AutoCeiling(int startKbps, int lowestKbps, int highestKbps, AutoCeilingOptions? options = null)
        : this(startKbps, lowestKbps, highestKbps, lowestKbps, options)
    {
    }

    /// <summary>Same, with a floor that link trouble can step to below the lowest rate.</summary>
    public AutoCeiling(int startKbps, int lowestKbps, int highestKbps, int floorKbps, AutoCeilingOptions? options = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(lowestKbps, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(highestKbps, lowestKbps);
        ArgumentOutOfRangeException.ThrowIfLessThan(floorKbps, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(floorKbps, lowestKbps);
        if (startKbps < lowestKbps || startKbps > highestKbps)
        {
            throw new ArgumentOutOfRangeException(nameof(startKbps), startKbps, $"The start must be {lowestKbps} to {highestKbps}.");
        }

        _options = options ?? new AutoCeilingOptions();
        CurrentKbps = startKbps;
        LowestKbps = lowestKbps;
        HighestKbps = highestKbps;
        FloorKbps = floorKbps;
        // Periods are judged only once the clock passes the start grace, 3 s by default.
        _quietUntil = _options.StartGraceSeconds;
    }

    public int CurrentKbps { get; private set; }

    public int LowestKbps { get; }

    public int HighestKbps { get; }

    public int FloorKbps { get; }

    public string LastReason { get; private set; } = string.Empty;

    /// <summary>The new rate to apply, or null; after a move, periods are not judged until the settle time has passed.</summary>
    public int? Next(in StreamPeriod period)
    {
        _clock += period.Seconds;
        // Waiting periods still advance the clock, so the grace and settle waits end by elapsed
        // period time.
        if (_clock < _quietUntil)
        {
            return null;
        }

        // Pressed means the output reached the press share of the current rate, e.g. 750 of 1000
        // kbps by default; only pressed periods count toward the step up or can be late.
        var pressed = period.Kbps >= CurrentKbps * _options.PressShare;
        var late = Late(period);
        // Hard trouble (loss of 10 % or a 200 ms queue by default) also counts as link trouble;
        // loss below the hard share is not judged at all.
        var hard = period.Loss >= _options.HardLoss || period.QueueMs >= _options.HardQueueMs;
        var queued = hard || period.QueueMs >= _options.QueueTroubleMs;
        // When the client reports on the link, its keyframe and repair requests are left to the
        // loss and queue figures.
        var asked = !period.LinkReported && (period.KeyframeRequests > 0 || period.RepairRequests > 0);
        if (asked || late || queued)
        {
            return Trouble(period, hard, queued, asked);
        }

        _clean += period.Seconds;
        if (pressed)
        {
            _pressed += period.Seconds;
        }

        if (_barrierKbps > 0 && CurrentKbps >= _barrierKbps && _clean >= _options.FailSeconds)
        {
            // Held clean at or above the barred rate for the fail window: the bar is over and its
            // length starts fresh.
            _barrierKbps = 0;
            _barrierSeconds = 0;
        }

        // A remembered top above the current rate takes precedence: no ordinary step up happens
        // until it is retried, and while it is barred the code just waits.
        if (_topKbps > CurrentKbps)
        {
            if (_clean < _options.ConfirmSeconds || Barred(_topKbps))
            {
                return null;
            }

            var returned = _topKbps;
            _topKbps = 0;
            return MoveUp(returned, FormattableString.Invariant($"{_clean:F0} s without trouble, back to {returned}"));
        }

        // A top at or below the current rate has been reached or passed, so it is forgotten.
        _topKbps = 0;
        if (!pressed || _pressed < _options.CleanSeconds || CurrentKbps >= HighestKbps)
        {
            return null;
        }

        // Up by the factor, rounded to 100, by at least 100 and capped at the highest: 300 gives
        // 345, which rounds to 300, so 400 is used; 2000 gives 2300.
        var kbps = Math.Min(HighestKbps, Math.Max(CurrentKbps + 100, Rounded(CurrentKbps * _options.UpFactor)));
        // A barred target is not tried and nothing lower is offered in its place; the check runs
        // again on the next clean period.
        return Barred(kbps) ? null : MoveUp(kbps, $"{_pressed:F0} s at the ceiling without trouble");
    }

    /// <summary>Starts a settle-wait from now, unless a longer one is already running.</summary>
    public void Settle() => _quietUntil = Math.Max(_quietUntil, _clock + _options.SettleSeconds);

    /// <summary>Steps the rate down on trouble, barring the rate if a move up just failed.</summary>
    private int? Trouble(in StreamPeriod period, bool hard, bool link, bool asked)
    {
        _clean = 0;
        _pressed = 0;
        // Only link trouble may go below the lowest rate, down to the floor; late pictures and
        // client requests stop at the lowest.
        var floor = link ? FloorKbps : LowestKbps;

        // Trouble within the fail window of the last move up counts that move as failed.
        var failed = _clock - _movedUpAt <= _options.FailSeconds;
        var oldRate = _movedUpFrom;
        if (failed)
        {
            // The bar doubles while the same bar is unlifted and the rate is back at or above it,
            // e.g. 10, 20, 40 s up to 480 s by default; otherwise it starts at the base length.
            // Only the lift in Next resets the length, not the bar running out.
            _barrierSeconds = _barrierKbps > 0 && CurrentKbps >= _barrierKbps && _barrierSeconds > 0
                ? Math.Min(_barrierSeconds * 2, Math.Max(_options.BarrierSeconds, _options.LongestBarrierSeconds))
                : _options.BarrierSeconds;
            _barrierKbps = CurrentKbps;
            _barrierUntil = _clock + _barrierSeconds;
            // Clearing the move time makes each move up fail at most once.
            _movedUpAt = double.NegativeInfinity;
        }

        // At or below the floor no step is taken, though a bar set just above still stands.
        if (CurrentKbps <= floor)
        {
            return null;
        }

        // Link trouble and client requests remember the rate left, to be tried again after the
        // confirm time.
        if (link || asked)
        {
            // Late pictures alone do not remember the rate, so they get no quick retry.
            _topKbps = Math.Max(_topKbps, CurrentKbps);
        }

        var kbps = CurrentKbps * (hard ? _options.HardDownFactor : _options.DownFactor);
        // With link trouble and an output below the current rate, the target drops to 85 % of that
        // output but never below half the current rate: 4000 with a 60 ms queue gives 3200, an
        // output of 3000 makes it 2550, which is above 2000 and rounds to 2600.
        if (link && period.Kbps > 0 && period.Kbps < CurrentKbps)
        {
            kbps = Math.Max(Math.Min(kbps, period.Kbps * _options.TakenShare), CurrentKbps * _options.HardDownFactor);
        }

        // oldRate is 0 before any move up, so it sets no limit then.
        if (failed && oldRate > 0)
        {
            // A failed move up goes back at least to the rate it came from.
            kbps = Math.Min(kbps, oldRate);
        }

        // The reason names the first cause found, in the order link, late, keyframe, repair.
        var reason = link
            ? FormattableString.Invariant($"the link queued {period.QueueMs} ms and lost {period.Loss * 100:0.#} % of the chunks")
            : Late(period)
            ? $"{period.FramesSent} of {period.FramesDue} pictures went out"
            : period.KeyframeRequests > 0
            ? "the client asked for a keyframe"
            : "the client asked for a repair";
        if (failed)
        {
            reason += FormattableString.Invariant($"; the move up failed, {CurrentKbps} is barred for {_barrierSeconds:0} s");
        }

        // Rounded to 100 and held at the floor; if that equals the current rate, Move returns
        // null.
        return Move(Math.Max(floor, Rounded(kbps)), reason);
    }

    /// <summary>
    /// Late only while pressed, so pictures missed at low output are not held against the rate; by
    /// default a period is late when fewer than 93 % of the due pictures went out, e.g. 55 of 60,
    /// but not 56.
    /// </summary>
    private bool Late(in StreamPeriod period) =>
        period.Kbps >= CurrentKbps * _options.PressShare && period.FramesDue > 0 && period.FramesSent < period.FramesDue * _options.LateShare;

    /// <summary>
    /// A bar covers its rate and every rate above it until its time runs out or Next lifts it.
    /// </summary>
    private bool Barred(int kbps) => _barrierKbps > 0 && _clock < _barrierUntil && kbps >= _barrierKbps;

    /// <summary>
    /// The move is recorded only when Move changed the rate, so a target equal to the current rate
    /// leaves the fail window untouched.
    /// </summary>
    private int? MoveUp(int kbps, string reason)
    {
        var before = CurrentKbps;
        var moved = Move(kbps, reason);
        if (moved is not null)
        {
            _movedUpAt = _clock;
            _movedUpFrom = before;
        }

        return moved;
    }

    private int? Move(int kbps, string reason)
    {
        // An unchanged rate leaves the counters and the settle wait as they were.
        if (kbps == CurrentKbps)
        {
            return null;
        }

        CurrentKbps = kbps;
        LastReason = reason;
        _clean = 0;
        _pressed = 0;
        // Each change starts a settle wait, so periods measured at the old rate are not judged.
        _quietUntil = _clock + _options.SettleSeconds;
        return kbps;
    }

    /// <summary>
    /// Nearest multiple of 100, with halves rounded up: 250 gives 300 and 249 gives 200.
    /// </summary>
    private static int Rounded(double kbps) => (int)(Math.Round(kbps / 100, MidpointRounding.AwayFromZero) * 100);
}
