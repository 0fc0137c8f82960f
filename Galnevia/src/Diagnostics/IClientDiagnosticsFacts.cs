/*
 * The machine facts the client's environment report names, asked of the platform so the report
 * itself is built and tested without one: the system and culture where the report does not name
 * them already, the graphics cards, a screen's scale, whether the program runs elevated, and
 * notes of the platform's own.
 */
using Galnevia.Client.Layout;

namespace Galnevia.Client.Diagnostics;

/// <summary>What the platform tells the client's diagnostics about this machine.</summary>
internal interface IClientDiagnosticsFacts
{
    /// <summary>The operating system in words, or null to keep the report's own.</summary>
    string? Os { get; }

    /// <summary>The culture in words, or null to keep the report's own.</summary>
    string? Culture { get; }

    /// <summary>The names of the graphics cards.</summary>
    IReadOnlyList<string> GraphicsCards();

    /// <summary>The display scale of one screen, in percent.</summary>
    int ScaleOf(IReadOnlyList<LocalScreen> screens, int index);

    /// <summary>Whether the program runs elevated.</summary>
    bool Elevated();

    /// <summary>Notes of the platform's own.</summary>
    IReadOnlyList<string> Notes();
}
