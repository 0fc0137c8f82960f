/*
 * Decides the shared OpenH264 worker count of a Game session's streams, three or four, one
 * judgement at a time. At three workers it watches for pressure: a stream whose fresh rate is
 * limited by the encoder call, on a clean link, with room on the processors. Pressure that lasts
 * PressureSeconds starts a trial of four workers, measured against the rates seen under pressure.
 * The trial is kept only when it raises the fresh rate by MinimumGain without costing the
 * compositor more than MaximumPresentationLoss of its presentations; a trial that fails or runs
 * out of processor room goes back to three and bars another trial for CooldownSeconds. Four kept
 * workers go back to three when the processors run out of room or the demand is gone.
 */
namespace Galnevia.Host.Runtime;

/// <summary>The judgement behind the shared software encoder's worker count.</summary>
internal sealed class OpenH264WorkerControl
{
    private readonly OpenH264WorkerOptions _options;

    /// <summary>Summed judged seconds since the control was made.</summary>
    private double _clock;

    /// <summary>The configured count as last told through <see cref="Applied"/>.</summary>
    private int _workers = 3;

    /// <summary>The count the last <see cref="Next"/> asked for, until it is applied or not.</summary>
    private int? _asked;

    private double _settleUntil;
    private double _cooldownUntil;

    /// <summary>Seconds of unbroken pressure at three workers.</summary>
    private double _pressure;

    /// <summary>Fresh and presentation rates summed over the streams, weighted by seconds, under pressure.</summary>
    private double _baseSeconds, _baseFresh, _basePresentation;

    /// <summary>The same over the trial of four workers.</summary>
    private double _trialSeconds, _trialFresh, _trialPresentation;

    /// <summary>Seconds without fresh demand while four workers are kept.</summary>
    private double _demandGone;

    public OpenH264WorkerControl(OpenH264WorkerOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>Whether four workers are on trial.</summary>
    public bool Trying { get; private set; }

    /// <summary>Why the count is what it is, for the log.</summary>
    public string LastReason { get; private set; } = "";

    /// <summary>
    /// Whether the picture should keep its size for now, because more workers may carry the load
    /// that a smaller picture would otherwise take off.
    /// </summary>
    public bool ProtectSpatialStep { get; private set; }

    /// <summary>
    /// Judges one interval of every participant: the count to change to, or null to keep it.
    /// </summary>
    /// <param name="seconds">The length of the interval.</param>
    /// <param name="periods">The latest period of each participating stream.</param>
    /// <param name="sample">The processors over the interval.</param>
    /// <param name="cleanLink">Whether the link had no loss, queue, damage or parity to blame.</param>
    public int? Next(double seconds, IReadOnlyList<OpenH264WorkerPeriod> periods, HostCpuSample sample, bool cleanLink)
    {
        _clock += Math.Max(0, seconds);
        if (_asked is not null || _clock < _options.StartGraceSeconds || _clock < _settleUntil)
        {
            ProtectSpatialStep = Trying;
            return null;
        }

        var fresh = periods.Sum(static p => p.FreshRate);
        var presentation = periods.Sum(static p => p.PresentationRate);
        if (_workers < 4)
            return AtThree(seconds, periods, sample, cleanLink, fresh, presentation);
        if (Trying)
            return OnTrial(seconds, sample, fresh, presentation);
        return AtFour(seconds, periods, sample);
    }

    /// <summary>
    /// Told the count now configured, and whether the change asked for took effect.
    /// </summary>
    public void Applied(int workers, bool applied, string? reason = null)
    {
        var asked = _asked;
        _asked = null;
        _workers = workers;
        _settleUntil = _clock + _options.SettleSeconds;
        if (reason is not null)
            LastReason = reason;

        if (workers >= 4 && applied && asked == 4)
        {
            // The trial starts once the new pool has settled; the rates under pressure stay as
            // its measure.
            Trying = true;
            _trialSeconds = _trialFresh = _trialPresentation = 0;
        }
        else if (workers >= 4)
        {
            Trying = false;
            _demandGone = 0;
        }
        else
        {
            Trying = false;
            _pressure = 0;
            _baseSeconds = _baseFresh = _basePresentation = 0;
        }

        ProtectSpatialStep = Trying;
    }

    private int? AtThree(double seconds, IReadOnlyList<OpenH264WorkerPeriod> periods, HostCpuSample sample,
        bool cleanLink, double fresh, double presentation)
    {
        string? holdBack = !periods.Any(static p => p.ComputeLimited)
            ? "the encoder call does not limit the fresh rate"
            : !cleanLink
                ? "the link is not clean, so the rate may not be the processor's"
                : !sample.Available
                    ? "the processor load is unknown"
                    : NoRoom(sample, _options.SystemBusyLimit, _options.ProcessBusyLimit,
                        _options.MinimumIdleProcessors, _options.ExternalCpuEntryProcessors);
        if (holdBack is not null)
        {
            LastReason = holdBack;
            _pressure = 0;
            _baseSeconds = _baseFresh = _basePresentation = 0;
            ProtectSpatialStep = false;
            return null;
        }

        if (_clock < _cooldownUntil)
        {
            LastReason = "a trial of four workers failed lately";
            ProtectSpatialStep = false;
            return null;
        }

        _pressure += seconds;
        _baseSeconds += seconds;
        _baseFresh += fresh * seconds;
        _basePresentation += presentation * seconds;
        ProtectSpatialStep = true;
        if (_pressure < _options.PressureSeconds)
            return null;

        _asked = 4;
        Trying = true;
        LastReason = FormattableString.Invariant(
            $"the encoder call has limited the fresh rate for {_pressure:F0} s with room on the processors");
        return 4;
    }

    private int? OnTrial(double seconds, HostCpuSample sample, double fresh, double presentation)
    {
        if (sample.Available && NoRoom(sample, _options.ExitSystemBusyLimit, _options.ExitProcessBusyLimit,
            _options.ExitMinimumIdleProcessors, _options.ExternalCpuExitProcessors) is { } noRoom)
            return BackToThree("the trial of four workers ran out of room: " + noRoom, coolDown: true);

        _trialSeconds += seconds;
        _trialFresh += fresh * seconds;
        _trialPresentation += presentation * seconds;
        if (_trialSeconds < _options.TrialSeconds)
        {
            ProtectSpatialStep = true;
            return null;
        }

        var before = _baseSeconds > 0 ? _baseFresh / _baseSeconds : 0;
        var after = _trialFresh / _trialSeconds;
        var gain = before > 0 ? after / before - 1 : 0;
        var shownBefore = _baseSeconds > 0 ? _basePresentation / _baseSeconds : 0;
        var loss = shownBefore > 0 ? 1 - _trialPresentation / _trialSeconds / shownBefore : 0;
        if (gain < _options.MinimumGain)
            return BackToThree(FormattableString.Invariant($"four workers raised the fresh rate by only {gain:P0}"), coolDown: true);
        if (loss > _options.MaximumPresentationLoss)
            return BackToThree(FormattableString.Invariant($"four workers cost the compositor {loss:P0} of its presentations"), coolDown: true);

        Trying = false;
        ProtectSpatialStep = false;
        _demandGone = 0;
        LastReason = FormattableString.Invariant($"four workers raised the fresh rate by {gain:P0}");
        return null;
    }

    private int? AtFour(double seconds, IReadOnlyList<OpenH264WorkerPeriod> periods, HostCpuSample sample)
    {
        ProtectSpatialStep = false;
        if (sample.Available && NoRoom(sample, _options.ExitSystemBusyLimit, _options.ExitProcessBusyLimit,
            _options.ExitMinimumIdleProcessors, _options.ExternalCpuExitProcessors) is { } noRoom)
            return BackToThree("four workers ran out of room: " + noRoom, coolDown: false);

        _demandGone = periods.Any(static p => p.FreshDemand) ? 0 : _demandGone + seconds;
        if (_demandGone >= _options.DemandGoneSeconds)
            return BackToThree(FormattableString.Invariant($"no fresh demand for {_demandGone:F0} s"), coolDown: false);
        return null;
    }

    private int? BackToThree(string reason, bool coolDown)
    {
        if (coolDown)
            _cooldownUntil = _clock + _options.CooldownSeconds;
        _asked = 3;
        ProtectSpatialStep = false;
        LastReason = reason;
        return 3;
    }

    /// <summary>Why the processors have no room by the given limits, or null when they have.</summary>
    private static string? NoRoom(HostCpuSample sample, double systemLimit, double processLimit,
        double idleLeast, double externalMost)
    {
        if (sample.SystemBusyShare > systemLimit)
            return FormattableString.Invariant($"the system is {sample.SystemBusyShare:P0} busy");
        if (sample.ProcessBusyShare > processLimit)
            return FormattableString.Invariant($"Galnevia is {sample.ProcessBusyShare:P0} busy");
        if (sample.IdleProcessors < idleLeast)
            return FormattableString.Invariant($"only {sample.IdleProcessors:F2} logical processors are idle");
        if (sample.ExternalBusyProcessors > externalMost)
            return FormattableString.Invariant($"{sample.ExternalBusyProcessors:F2} logical processors are busy outside Galnevia");
        return null;
    }
}
