/*
 * Tracks which packet counters one channel has already accepted, so PacketProtector can refuse
 * replays. The caller asks IsFresh before decrypting and calls Accept only once the packet
 * authenticates, with both calls under the caller's lock, since the filter has no synchronization
 * of its own. The state is the horizon and, in Window mode, a 1024-bit ring of seen counters
 * indexed by counter modulo the window.
 */
namespace Galnevia.Crypto;

/// <summary>
/// Decides whether a packet counter is fresh, for one channel. Under
/// <see cref="ReplayMode.Window"/> it refuses counters a window or more below the highest
/// accepted and counters already accepted inside the window; under
/// <see cref="ReplayMode.Ordered"/> it refuses every counter below the highest accepted.
/// </summary>
/// <remarks>
/// A Window filter keeps one eight-byte word per 64 packets of the window, so every check is
/// one load.
/// </remarks>
internal sealed class ReplayFilter
{
    /// <summary>The packets a window filter accepts around the highest it has seen.</summary>
    public const int WindowSize = PacketProtector.ReplayWindowSize;

    private const int WordBits = 64;

    // One bit per counter inside the window, in word (counter % WindowSize) / 64. Null under
    // Ordered, which keeps no window.
    private readonly ulong[]? _seen;

    // The highest counter accepted, plus one: the horizon.
    private ulong _next;

    /// <summary>
    /// Window mode gets 16 words, 1024 bits; a mode value outside the two defined ones throws.
    /// </summary>
    public ReplayFilter(ReplayMode mode) => _seen = mode switch
    {
        ReplayMode.Window => new ulong[WindowSize / WordBits],
        ReplayMode.Ordered => null,
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>Tells whether a packet carrying this counter may be accepted.</summary>
    public bool IsFresh(ulong counter)
    {
        // Never accepted, which is why the horizon below never overflows.
        if (counter == ulong.MaxValue)
        {
            return false;
        }

        // Anything at or above the horizon is new, however far ahead; Accept then moves the
        // horizon past it.
        if (counter >= _next)
        {
            return true;
        }
        
        if (_seen == null)
        {
            return false;
        }

        // counter < _next here, so the difference cannot wrap: this refuses counters a whole
        // window or more below the highest accepted.
        if (_next - 1 - counter >= WindowSize)
        {
            return false;
        }

        // Example with highest accepted 2000: counter 1990 falls at position 1990 % 1024 = 966,
        // word 15, bit 6, and is fresh only while that bit is clear.
        return (_seen![Word(counter)] & Mask(counter)) == 0;
    }

    /// <summary>Records a counter that has just authenticated, raising the horizon if it is new.</summary>
    public void Accept(ulong counter)
    {
        // Reached only by Window filters: under Ordered, IsFresh refuses every counter below the
        // horizon.
        if (counter < _next)
        {
            // Inside the window IsFresh checked. A Window filter always has its words.
            _seen![Word(counter)] |= Mask(counter);
            return;
        }

        // A new highest counter: the bits of the counters skipped over belong to packets a
        // window older, so they are cleared, all at once when the jump spans the whole window.
        if (_seen != null)
        {
            if (counter - _next >= WindowSize)
            {
                Array.Clear(_seen);
            }
            else
            {
                // Example: horizon 1000, new counter 1030: the bits for 1000 to 1029, positions
                // 1000 to 1023 and 0 to 5, are cleared; they held counters 1024 lower.
                for (ulong packet = _next; packet < counter; packet++)
                {
                    _seen[Word(packet)] &= ~Mask(packet);
                }
            }

            _seen[Word(counter)] |= Mask(counter);
        }

        _next = counter + 1;
    }

    // The word of the window a counter falls in.
    private static int Word(ulong counter) => (int)(counter % WindowSize) / WordBits;

    private static ulong Mask(ulong counter) => 1UL << (int)(counter % WordBits);
}
