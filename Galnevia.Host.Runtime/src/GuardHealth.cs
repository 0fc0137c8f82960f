/*
 * Holds a snapshot of a self-checking guard and renders it as one line: not running, passing, or
 * failing for some time. Failure and replacement counts are written in the invariant culture.
 */
namespace Galnevia.Host.Runtime;

using System.Globalization;

/// <summary>
///   The healer's view of the guard at one instant.
/// </summary>
/// <param name="Running">
///   Whether any healer task is alive - false is "surveillance off, and no longer trying".
/// </param>
/// <param name="FailingFor">How long it has been failing, or none when it is not.</param>
/// <param name="Failures">Bridges found standing wrongly - since start, resets with it.</param>
/// <param name="Replacements">Of those, repairs that landed back.</param>
public readonly record struct GuardHealth(
    bool Running,
    TimeSpan? FailingFor,
    int Failures,
    int Replacements)
{
    /// <summary>The diagnosis as one plain line.</summary>
    public override string ToString()
    {
        // When not running, the counts are left out whatever they hold.
        if (!Running)
        {
            return "no guard";
        }

        // No failing duration means the check passes; otherwise the duration is shown in seconds
        // to one decimal, for example "2.5 s".
        if (FailingFor is not { } failing)
        {
            return string.Create(CultureInfo.InvariantCulture,
                $"self-check passes ({Failures} failed, {Replacements} replaced)");
        }

        return string.Create(CultureInfo.InvariantCulture,
            $"self-check failing for {failing.TotalSeconds:F1} s ({Failures} failed, {Replacements} replaced)");
    }
}
