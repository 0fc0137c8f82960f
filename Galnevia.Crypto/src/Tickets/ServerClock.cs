/*
 * Gives a current Unix time in seconds from a date stated once by another device, plus the local
 * time passed since then as measured by the given TimeProvider.
 */
namespace Galnevia.Crypto.Tickets;

/// <summary>
/// A clock that starts at a date another device has stated and runs on by the time that has
/// passed locally since then.
/// </summary>
public sealed class ServerClock
{
    private readonly TimeProvider _time;
    private readonly long _said;
    /// <summary>
    /// Local timestamp taken when the date was stated; Now adds the whole seconds elapsed since
    /// then, truncated, so a stated 1000 after 2.7 seconds gives 1002.
    /// </summary>
    private readonly long _saidAt;

    /// <summary>Starts the clock at a date the other device has stated.</summary>
    public ServerClock(long now, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);

        _time = time;
        _said = now;
        _saidAt = time.GetTimestamp();
    }

    /// <summary>The current date in seconds of the Unix epoch.</summary>
    public long Now => _said + (long)_time.GetElapsedTime(_saidAt).TotalSeconds;
}
