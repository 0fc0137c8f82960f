/*
 * Turns measured stream figures into the BarState colours of the session bar. Fps judges frame
 * rate in two steps: Current first checks the measured rate against the agreed target, and only
 * while that is good does Target judge the agreed rate against the asked one. The other figures
 * each map one number through fixed cut-offs. Worst folds several colours into one and returns
 * Neutral when given none.
 */
using Galnevia.Protocol.Session;
using System.Linq;

namespace Galnevia.Client.Sessions;

/// <summary>
/// Decides the colour of a bar field from measured values: where we stand now, and what we agreed to.
///
/// Why two pairs. Frame rate gets both a "current" and a "target" judgement, because those two answer
/// different questions and can disagree. The target is what the two sides agreed to; the current one is what is
/// actually happening. Speed and round trip have no target, so the field shows the value
/// alone and the dot is the only judgement.
/// </summary>
public static class SessionBarRules
{
    /// <summary>
    /// The worst of the given colours. Ranked neutral, good, limited, lowered, bad, so the strongest signal wins.
    /// </summary>
    public static BarState Worst(params BarState[] states)
        => states.DefaultIfEmpty(BarState.Neutral).MaxBy(state => state switch
        {
            BarState.Bad     => 4,
            BarState.Lowered => 3,
            BarState.Limited => 2,
            BarState.Good    => 1,
            _                => 0
        });

    /// <summary>
    /// The measured rate against the agreed target. Below half the target is bad, more than one below it is lowered.
    /// </summary>
    public static BarState Current(double current, int target)
    {
        // Math.Round rounds halves to even, so 58.5 becomes 58. With target 60 that is below 59
        // and gives Lowered, while 58.6 rounds to 59 and stays Good.
        var measured = Math.Round(current);
        // Dividing by 2.0 keeps odd targets exact: target 25 makes the cut 12.5, so 12 is bad and
        // 13 is not.
        if (measured < target / 2.0)
        {
            return BarState.Bad;
        }
        return measured < target - 1 ? BarState.Lowered : BarState.Good;
    }

    /// <summary>
    /// The agreement itself: lower than asked counts as limited when nothing holds the rate down, and as lowered when
    /// something does.
    /// </summary>
    public static BarState Target(int target, int asked, RateReason reason)
        => target >= asked ? BarState.Good : reason.Held == RateHold.None ? BarState.Limited : BarState.Lowered;

    /// <summary>
    /// Frame rate: the measured rate against the target, and while that is fine, the target against what was asked.
    /// </summary>
    public static BarState Fps(double? current, int target, int asked, RateReason reason)
    {
        if (current is not { } measured || target <= 0)
        {
            return BarState.Neutral;
        }
        var state = Current(measured, target);
        // A measured shortfall outranks the agreement. For target 30, asked 60 and a steady 30,
        // Current is good, so Target decides and returns Limited when nothing holds the rate down.
        return state is BarState.Lowered or BarState.Bad ? Current(measured, target) : Target(target, asked, reason);
    }

    /// <summary>The one-way delay in milliseconds.</summary>
    public static BarState Latency(double ms) => ms switch
    {
        <= 50  => BarState.Good,
        <= 100 => BarState.Lowered,
        _      => BarState.Bad
    };

    /// <summary>
    /// Round-trip time in milliseconds, with lower cut-offs than Latency: up to 30 is good, up to
    /// 80 is lowered and anything above is bad.
    /// </summary>
    public static BarState RoundTrip(double ms) => ms switch
    {
        <= 30 => BarState.Good,
        <= 80 => BarState.Lowered,
        _     => BarState.Bad
    };

    /// <summary>
    /// Decode time against the frame interval. Each frame has 1000 ms divided by the target rate until the next one
    /// arrives; decoding that takes more than half of it means the viewer's PC is the blocker.
    /// </summary>
    public static BarState Decode(double ms, int target)
    {
        // Without a positive target there is no frame interval to compare against, and 1000
        // divided by zero would be infinite.
        if (target <= 0)
        {
            return BarState.Neutral;
        }
        var interval = 1000.0 / target;
        // At target 60 the interval is about 16.7 ms: decoding up to 8.3 ms is good, up to 16.7 ms
        // is lowered, and longer is bad.
        return ms <= interval / 2 ? BarState.Good
             : ms <= interval     ? BarState.Lowered
             :                      BarState.Bad;
    }

    /// <summary>The share of sent packets that went missing.</summary>
    public static BarState Loss(double share) => share switch
    {
        0    => BarState.Good,
        <= 0.02 => BarState.Lowered,
        _    => BarState.Bad
    };
}
