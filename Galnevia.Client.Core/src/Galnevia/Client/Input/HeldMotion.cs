/*
 * Next first checks the settling state that Warped sets, then turns each axis into whole points
 * through Take, which keeps the fractions in _restX and _restY between calls.
 */
using System;

namespace Galnevia.Client.Input;

/// <summary>
/// Pointer motion while the cursor is held at a fixed point.  After a warp, motion is dropped
/// until an event reports the hold point or too many events have arrived away from it; the
/// fraction of each delta carries over to the next event.
/// </summary>
public sealed class HeldMotion
{
    /// <summary>The most events away from the hold point that settling waits through.</summary>
    public const int MostAway = 8;

    private bool _settling;
    private int _away;
    private double _restX;
    private double _restY;

    public bool Settling => _settling;

    public void Warped()
    {
        _settling = true;
        _away = 0;
        _restX = 0;
        _restY = 0;
    }

    /// <summary>Whole points ready to send; the remainder persists.</summary>
    public (int X, int Y) Next(double dx, double dy, bool atHoldPoint)
    {
        if (_settling)
        {
            // An event at the hold point ends settling but is still dropped; otherwise the ninth
            // away event ends it and its delta is used, since only then does _away pass MostAway.
            if (atHoldPoint || ++_away > MostAway)
            {
                _settling = false;
            }
            if (atHoldPoint || _settling)
            {
                return (0, 0);
            }
        }
        return (Take(ref _restX, dx), Take(ref _restY, dy));
    }

    private static int Take(ref double rest, double points)
    {
        if (!double.IsFinite(points))
        {
            return 0;
        }
        rest += points;
        // Truncation goes toward zero, and the clamp to half the int range drops any excess, so
        // only the fraction is carried.
        var whole = Math.Clamp(Math.Truncate(rest), int.MinValue / 2, int.MaxValue / 2);
        rest -= Math.Truncate(rest);
        return (int)whole;
    }
}
