/*
 * Gives each taken picture a 16-bit number that advances by one plus the slots that passed unused
 * since the last take. Take turns elapsed ticks times the rate into slots, carries a bounded
 * remainder and keeps a small debt. Quiet and Rebase restart the measure.
 */
namespace Galnevia.Host.Runtime;

/// <summary>Numbers the pictures of a stream: each take carries a number one ahead of the last plus the pictures missed in between.</summary>
/// <remarks>
/// The count of missed pictures comes from the time between takes at the current rate, in ticks of
/// the given frequency; <see cref="Rebase"/> starts the count afresh.
/// </remarks>
internal sealed class ChangeSequencer
{
    /// <summary>Most missed pictures counted into one step of the number.</summary>
    public const int MostSkippedAtOnce = 30000;

    /// <summary>Most picture slots of leftover time carried from one take to the next.</summary>
    public const int MostSlotsCarried = 2;

    private readonly long _frequency;
    private int _rate;
    private bool _based;
    private long _prev;
    /// <summary>
    /// Leftover ticks times rate, where one slot is the frequency; Int128 keeps ticks times a rate
    /// up to 255 from overflowing.
    /// </summary>
    private Int128 _carry;
    /// <summary>
    /// Slots arrived minus pictures taken, never below -1.
    /// </summary>
    private long _owed;
    private long _skipped;
    private long _quiet = long.MinValue;

    public ChangeSequencer(int rate, long frequency)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(rate, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(rate, byte.MaxValue);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frequency);

        _rate = rate;
        _frequency = frequency;
    }

    /// <summary>The rate of the pictures being made; a change drops the carried leftover time.</summary>
    public int Rate
    {
        get => _rate;
        set
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value, byte.MaxValue);

            if (_rate == value)
            {
                return;
            }

            _rate = value;
            // The carry is scaled by the old rate, so it cannot be kept.
            _carry = 0;
        }
    }

    /// <summary>The number the last taken picture carries.</summary>
    public ushort Current { get; private set; }

    public long Skipped => Interlocked.Read(ref _skipped);

    /// <summary>Marks <paramref name="timestamp"/> as the end of a wait: time before it is not counted as missed pictures.</summary>
    public void Quiet(long timestamp) => _quiet = Math.Max(_quiet, timestamp);

    /// <summary>Advances the number for a freshly taken picture and returns how many pictures were missed since the last one.</summary>
    public int Take(long timestamp, long? presents)
    {
        if (!_based)
        {
            _based = true;
            _prev = timestamp;
            _carry = 0;
            _owed = 0;
            Current += 1;
            return 0;
        }

        var quiet = _quiet > _prev;
        // Rate 60, frequency 1,000,000, 50,000 ticks after the last take: 3,000,000 is due, giving
        // three slots and owed 2, so two are skipped and the number advances by 3.
        var due = quiet ? Int128.Max(0, (Int128)timestamp - _quiet) * _rate : _carry + Int128.Max(0, (Int128)timestamp - _prev) * _rate;
        // A presents count caps the slots credited, at least one; with none there is no cap.
        var slots = presents is { } p ? Math.Max(1, p) : long.MaxValue;
        var arrived = (long)Int128.Min(slots, due / _frequency);
        _carry = quiet ? 0 : Int128.Min(due - (Int128)arrived * _frequency, (Int128)MostSlotsCarried * _frequency);
        // The -1 floor lets one early picture absorb one later extra slot, but no more.
        _owed = Math.Max(-1, _owed + arrived - 1);
        // Skips above 30000 in one step are dropped, not carried.
        var skip = _owed > 0 ? (int)Math.Min(_owed, MostSkippedAtOnce) : 0;
        if (_owed > 0)
        {
            _owed = 0;
        }

        Interlocked.Add(ref _skipped, skip);
        // The number wraps at 65536.
        Current = unchecked((ushort)(Current + 1 + skip));
        _prev = timestamp;
        return skip;
    }

    /// <summary>Drops what was carried over a change of rate or mode, so the next picture starts the count afresh.</summary>
    public void Rebase() => _based = false;
}
