/*
 * Debounces probe sightings into visibility changes. Each sample's verdict becomes a candidate, is
 * confirmed after LooksToBelieve equal samples in a row, and is told only when it differs from the
 * last told verdict. StartOver clears the told verdict and the count but keeps _everShown.
 */
namespace Galnevia.Host.Platform.Input;

/// <summary>
///     Turns what the probe says, many times a second, into reports of when the
///     pointer's visibility changed.
///     
///     <para>
///     Until a sample has read a shown pointer, every sample is reported as shown;
///     from then on the samples are reported as read.
///     </para>
///     <para>
///     Nothing is reported until the same verdict has been read on
///     <see cref="LooksToBelieve" /> samples running, and then only when it differs
///     from the verdict reported last.
///     </para>
///     <para>
///     The first confirmed verdict after starting over is reported at once,
///     whatever it is.
///     </para>
/// </summary>
public sealed class PointerReportFilter
{
    /// <summary>
    ///     How many samples in a row have to agree before a verdict is told.
    /// </summary>
    public const int LooksToBelieve = 2;

    private bool _everShown;
    private bool? _told;

    private bool _candidate;
    private int _candidateLooks;

    /// <summary>Whether any sample ever read a shown pointer.</summary>
    public bool EverShown => _everShown;

    public void StartOver()
    {
        _told = null;
        _candidateLooks = 0;
    }

    /// <returns>whether the report changed, in which case <paramref name="report" /> says what to</returns>
    public bool Next(PointerSighting look, out PointerSighting report)
    {
        // Before any shown sample, hidden samples count as shown; the position always passes
        // through unchanged.
        var shown = look.Shown || !_everShown;
        _everShown |= look.Shown;
        report = look with { Shown = shown };
        // The running count stops at LooksToBelieve.
        if (_candidateLooks == 0 || _candidate != shown)
        {
            _candidate = shown;
            _candidateLooks = 1;
        }
        else if (_candidateLooks < LooksToBelieve)
            _candidateLooks++;
        // The assignment runs only when the first two tests pass, and "is not null" is always true
        // for a bool. Two hidden samples before any shown one return true on the second, with
        // Shown true; two hidden samples after a shown one return true again, with Shown false.
        return _candidateLooks >= LooksToBelieve && _told != shown && ((_told = shown) is not null);
    }
}
