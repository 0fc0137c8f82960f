/*
 * Keeps the latest beat and the latest check as monotonic timestamps, and IsSilent, called
 * repeatedly, compares both against now.
 */
using System;

namespace Galnevia.Diagnostics;

/// <summary>
/// The hub's own judgement of whether the host's pulse has gone silent, made
/// entirely against the monotonic clock, so no wall-clock jump can fake or hide
/// a silence.
///
/// A gap between checks longer than the allowed one means the watching itself
/// stopped (a suspended machine, for instance); that gap is not counted as
/// silence, and the last beat starts afresh from now.
/// </summary>
public sealed class PulseSilence
{
    private readonly TimeSpan _limit;
    private readonly TimeSpan _longestCheckGap;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Both null until the first beat or check; a beat's timestamp must come from the same clock's
    /// GetTimestamp, since IsSilent measures from it.
    /// </summary>
    private long? _beat;
    private long? _check;

    public PulseSilence(TimeSpan limit, TimeSpan longestCheckGap, TimeProvider? clock = null)
    {
        _limit = limit;
        _longestCheckGap = longestCheckGap;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>One pulse from the host, as a timestamp of the clock.</summary>
    public void Beat(long timestamp) => _beat = timestamp;

    /// <summary>Whether the host has been silent for at least the limit.</summary>
    public bool IsSilent()
    {
        var now = _clock.GetTimestamp();
        // The first check ever counts as watched; later ones only if the gap since the previous
        // check is within longestCheckGap.
        var looked = _check is not { } since || _clock.GetElapsedTime(since, now) <= _longestCheckGap;
        _check = now;

        if (_beat is not { } beat) return false;
        // Example: limit 30 s, gap 5 s, checks every second, beat at 0: silence is reported at 30
        // s. If checks stop from 10 s to 100 s, the beat moves to 100 s and silence comes at 130 s
        // at the earliest.
        if (!looked) { _beat = now; return false; }
        return _clock.GetElapsedTime(beat, now) >= _limit;
    }
}
