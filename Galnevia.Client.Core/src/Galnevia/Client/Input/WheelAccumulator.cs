/*
 * Add scales each axis by the unit size for its mode, and Take then keeps the running fraction of
 * that axis in _vertical or _horizontal between calls.
 */
using System;

namespace Galnevia.Client.Input;

/// <summary>
/// Wheel deltas that follow the fraction rather than discard it: each event sends the whole
/// wheel units it has reached and carries the remainder to the next one.  Precise deltas
/// are counted in points, line-based ones in notches.
/// </summary>
public sealed class WheelAccumulator
{
    /// <summary>One notch, WHEEL_DELTA, the unit <c>MOUSEEVENTF_WHEEL</c> expects.</summary>
    public const double UnitsPerLine = 120;

    /// <summary>A point of precise motion: a fortieth of a notch, 120/40.</summary>
    public const double UnitsPerPoint = 3;

    private double _vertical;
    private double _horizontal;
    private bool _precise;

    /// <summary>Integral units ready to send; the remainder persists.</summary>
    public (short Vertical, short Horizontal) Add(
        double deltaY, double deltaX, bool precise, bool begins)
    {
        // Starting a gesture, or switching between precise and line deltas, drops both fractions,
        // since they were counted in the other unit.
        if (begins || precise != _precise)
        {
            _vertical = _horizontal = 0;
            _precise = precise;
        }
        var first = precise ? UnitsPerPoint : UnitsPerLine;
        // Horizontal is negated before scaling; with precise deltas, 0.5 points gives 1.5 units,
        // sending 1 and keeping 0.5, and another 0.5 makes 2.0, sending 2 and keeping 0.
        return (Take(ref _vertical, deltaY * first), Take(ref _horizontal, -deltaX * first));
    }

    private static short Take(ref double rest, double units)
    {
        if (!double.IsFinite(units))
        {
            return 0;
        }
        // A direction change drops the opposite fraction: 0.4 remaining up must not turn
        // into a downward notch two events later.
        if (units != 0 && rest != 0 && Math.Sign(units) != Math.Sign(rest))
        {
            rest = 0;
        }
        rest += units;
        // Truncation goes toward zero, so 1.7 sends 1 and keeps 0.7, and -1.7 sends -1 and keeps
        // -0.7; any amount beyond the short range is dropped, not carried.
        var whole = Math.Clamp(Math.Truncate(rest), short.MinValue, short.MaxValue);
        rest -= Math.Truncate(rest);
        return (short)whole;
    }
}
