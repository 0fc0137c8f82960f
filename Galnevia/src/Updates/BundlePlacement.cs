/*
 * Turns facts about the running package and the copy in ~/Applications into one of three
 * placements, each with a target path and a readable reason. The checks run in a fixed order and
 * the first that applies wins. A handed-over start, no package, being the user copy itself or an
 * unknown own version all keep the program where it is. Only after that are versions compared, and
 * a copy carrying a different identifier is never written over.
 */
using Galnevia.Updates;

namespace Galnevia.Client.Updates;

/// <summary>What to do about where the program is running from.</summary>
internal enum PlacementKind
{
    /// <summary>It is where it should be.</summary>
    RunHere,

    /// <summary>The copy that is already installed is newer: hand over.</summary>
    HandOver,

    /// <summary>No newer copy is installed: put a copy of this one there, then hand over.</summary>
    CopyThenHandOver,
}

internal sealed record PlacementDecision(PlacementKind Kind, string? Target, string Why);

internal static class BundlePlacement
{
    /// <summary>
    /// What to do about where this program is running from. Pure: every fact comes in, so the
    /// whole policy is testable without a Mac.
    /// </summary>
    public static PlacementDecision Decide(
        string? selfBundle, BundleInfo self, string home, BundleInfo? copy,
        bool handedOver)
    {
        ArgumentNullException.ThrowIfNull(self);
        ArgumentException.ThrowIfNullOrWhiteSpace(home);

        // A start that came from a hand-over always runs here, whatever the versions, so two
        // copies cannot keep passing control back and forth.
        if (handedOver)
            return Here("started by another copy");
        if (selfBundle is null)
            return Here("not run from a package");

        var userCopy = AppBundle.UserCopy(home);
        if (AppBundle.SamePath(selfBundle, userCopy))
            return Here("this is the copy in ~/Applications");

        // With no version of its own nothing can be compared, so this package is never copied over
        // the user copy.
        if (self.Version is not { } mine)
            return Here("the version of this package is unknown");

        // The copy counts as this program when it carries no identifier or the same one.
        var other = copy is not null && (copy.Identifier is null
            || string.Equals(copy.Identifier, self.Identifier, StringComparison.Ordinal));
        // Newer means strictly greater. An equal version, a copy with no readable version, or a
        // copy of another program all leave newer null.
        var newer = other && copy!.Version is { } built && built.CompareTo(mine) > 0 ? built : null;

        // Inside either programs folder the program never copies itself. It hands over to the
        // ~/Applications copy only when that copy is strictly newer, even when running from
        // /Applications.
        if (AppBundle.IsInApplications(selfBundle, home))
            return newer is null
                ? Here($"installed ({mine.Short})")
                : new PlacementDecision(PlacementKind.HandOver, userCopy,
                    $"the copy in ~/Applications ({newer.Short}) is newer than this package ({mine.Short})");

        var moved = AppBundle.IsTranslocated(selfBundle)
            ? "run by macOS from a quarantined download"
            : "not in a folder of programs";

        // ~/Applications already holds something that is not Galnevia: putting a copy there
        // would write over it.
        if (copy is not null && !other)
            return Here($"{moved}, but {userCopy} is another program ({copy.Identifier}), which is left alone");

        // Outside a programs folder, a newer copy of this program gets the hand-over. A missing
        // copy, an older or equal one, or an unreadable one leads to CopyThenHandOver at userCopy,
        // and the reason names which of these it was.
        var state = newer is not null
            ? new PlacementDecision(PlacementKind.HandOver, userCopy,
                $"{moved}; the copy ({newer.Short}) is newer than this package ({mine.Short})")
            : new PlacementDecision(PlacementKind.CopyThenHandOver, userCopy,
                $"{moved} ({mine.Short}); {(copy is null ? "there is no copy" : copy.Version is { } theirs ? $"the copy is {theirs.Short}" : "the copy cannot be read")}");
        return state;
    }

    private static PlacementDecision Here(string why) => new(PlacementKind.RunHere, null, why);
}
