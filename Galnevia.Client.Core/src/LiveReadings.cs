/*
 * Defines one short-interval mouse reading and derives a single condition from it, plus a record
 * of the enabled keyboard layouts with the active one.
 */
using Galnevia.Client.Input;

namespace Galnevia.Client.Core;

/// <summary>What the mouse ring was doing over one short interval</summary>
public sealed record LiveMouseReading(double IntervalMs, bool? Captured,
    long WindowTicks, long RoutedAway, long Filtered, long Ready, long Sent, long Refused,
    bool Paused)
{
    /// <summary>
    /// Checked in order, so the first match wins: a refusal outranks any send, and a send outranks
    /// capture state, so a released ring that still sent reads Sent.
    /// </summary>
    public MouseCondition Condition => Paused ? MouseCondition.Paused
        : Refused > 0 ? MouseCondition.Refused
        : Sent > 0 ? MouseCondition.Sent
        // Unknown must not read as released.
        : Captured is null ? MouseCondition.Unavailable
        : Captured == false ? MouseCondition.Released
        : Ready > 0 ? MouseCondition.Ready
        : RoutedAway > 0 ? MouseCondition.WrongWindow
        : Filtered > 0 ? MouseCondition.Filtered
        : MouseCondition.Quiet;
}

/// <summary>
/// Keyboard layouts enabled on the client, and the active one.
/// </summary>
public sealed record KeyboardLayoutSnapshot(IReadOnlyList<ClientKeyboardLayout> Enabled,
    ClientKeyboardLayout Active);
