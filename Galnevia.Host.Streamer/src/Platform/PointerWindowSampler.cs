/*
 * Counts how the pointer's confinement window looks while the pointer is hidden, at most once per
 * 200 ms of the injected clock. Observe drops shown sightings and asks that come too soon, then
 * reads the window through the injected reader. It sorts the window by whether it is inside and
 * whether it is captured, and counts whether it is confined. Each look builds a new statistics
 * record from the last one and publishes it with a volatile write, which Statistics reads back.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Input;
using Galnevia.Host.Runtime;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Looks now and then at the window the pointer is confined to, for sightings in which the
/// pointer isn't shown, and counts what it finds. The window changes outside this process,
/// so it is read from the system again at every look.
///
/// Asks that come less than the interval apart count as one look, whoever asks. The counts
/// therefore read the same whether a stream asks before every frame or less often.
/// </summary>
internal sealed class PointerWindowSampler
{
    private readonly Func<PointerSighting, PointerWindow?> _read;
    private readonly Func<long> _milliseconds;
    private const long Interval = 200;

    // Null until the first look: a stream that starts within 200 ms of the clock's start
    // must still look, so the cutoff can't start at zero.
    private long? _last;
    /// <summary>
    /// Replaced as a whole record on every look and never changed in place, so a reader sees one
    /// consistent set of counts.
    /// </summary>
    private PointerWindowStatistics _statistics;

    /// <param name="milliseconds">The current time, in milliseconds. Inject for tests.</param>
    public PointerWindowSampler(long watch, Func<PointerSighting, PointerWindow?> read,
        Func<long> milliseconds)
    {
        _read = read;
        _milliseconds = milliseconds;
        // Every count starts at zero, and watch is kept as given, since each update copies the
        // record with a with expression.
        _statistics = new PointerWindowStatistics(watch, 0, 0, 0, 0, 0, 0, 0);
    }

    /// <summary>What has been counted so far.</summary>
    public PointerWindowStatistics Statistics => Volatile.Read(in _statistics);

    /// <summary>
    /// Takes a look unless an earlier one was taken less than 200 ms ago. Sightings in which
    /// the pointer is shown are skipped.
    /// </summary>
    /// <remarks>
    /// A negative stretch (the clock went back) doesn't count as short, so a look is taken
    /// and the interval starts there.
    /// </remarks>
    public void Observe(PointerSighting sighting)
    {
        if (sighting.Shown) { return; }
        var now = _milliseconds();
        var last = _last;
        // For example, with the last look at 1000 ms, an ask at 1150 gives 150 and is dropped, one
        // at 1200 gives 200 and looks, and one at 900 gives -100 and looks too.
        if (last is { } mark
            && now - mark is >= 0 and < Interval)
        {
            return;
        }
        // The mark moves before the read, so a read that throws still counts as a look and holds
        // off the next one for the full interval.
        _last = now;

        PointerWindow? window;
        try
        {
            window = _read(sighting);
        }
        // The system won't say where it has confined the pointer: the window stays unknown.
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            window = null;
        }
        var statistics = Statistics;
        // A window that is inside but not captured lands in InsideFree, and any window that is
        // neither inside nor captured lands in OutsideFree. A null window, whether returned or
        // caught, counts only as Unknown and skips the confinement count below.
        statistics = window is { } w
            ? w switch
            {
                { Inside: true, Captured: true } => statistics with { InsideCaptured = statistics.InsideCaptured + 1 },
                { Inside: false, Captured: true } => statistics with { OutsideCaptured = statistics.OutsideCaptured + 1 },
                { Inside: true } => statistics with { InsideFree = statistics.InsideFree + 1 },
                _ => statistics with { OutsideFree = statistics.OutsideFree + 1 },
            }
            : statistics with { Unknown = statistics.Unknown + 1 };
        if (window is { } confined)
        {
            // Confined has three values: true adds to WithinWindow, null adds to ClipUnknown, and
            // false leaves the counts as they are.
            statistics = confined.Confined switch
            {
                true => statistics with { WithinWindow = statistics.WithinWindow + 1 },
                null => statistics with { ClipUnknown = statistics.ClipUnknown + 1 },
                _ => statistics,
            };
        }
        Volatile.Write(ref _statistics, statistics);
    }
}
