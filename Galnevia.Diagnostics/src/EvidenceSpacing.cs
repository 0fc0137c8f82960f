/*
 * Grants evidence captures at most once per spacing on the given clock, under a lock so concurrent
 * callers get at most one grant per window.
 */
using System;

namespace Galnevia.Diagnostics;

/// <summary>
/// Lets evidence be taken at most once per spacing, so a finding that keeps
/// repeating does not produce archive after archive.
/// </summary>
public sealed class EvidenceSpacing
{
    public static readonly TimeSpan Default = TimeSpan.FromMinutes(10);

    private readonly TimeSpan _spacing;
    private readonly TimeProvider _clock;
    private long? _taken;
    private readonly object _gate = new();

    public EvidenceSpacing(TimeSpan? spacing = null, TimeProvider? clock = null)
    {
        _spacing = spacing ?? Default;
        _clock = clock ?? TimeProvider.System;
    }

    public bool TryTake()
    {
        lock (_gate)
        {
            // The first call always succeeds. With 10 minutes, a grant at 0 refuses until the
            // 10-minute mark; a refused call does not restart the wait.
            if (_taken is { } since && _clock.GetElapsedTime(since) < _spacing) return false;
            _taken = _clock.GetTimestamp();
            return true;
        }
    }
}
