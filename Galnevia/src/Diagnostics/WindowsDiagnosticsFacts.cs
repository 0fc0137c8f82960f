/*
 * Gathers the machine facts that diagnostics on Windows report. Graphics cards come from the host
 * platform's list with software adapters dropped. Every screen's scale is given as 100. Elevation
 * counts both the system account and the Administrators role. Os and Culture are null, and there
 * are no notes.
 */
using System.Security.Principal;
using Galnevia.Client.Layout;

namespace Galnevia.Client.Diagnostics;

/// <summary>
/// What the help text shows on a normal Windows computer. OS and culture are left out here
/// because the report already says them.
/// </summary>
internal sealed class WindowsDiagnosticsFacts : IClientDiagnosticsFacts
{
    public static WindowsDiagnosticsFacts Instance { get; } = new();

    public string? Os => null;

    public string? Culture => null;

    public IReadOnlyList<string> GraphicsCards() =>
    [
        .. Galnevia.Host.Platform.Graphics.GraphicsCards.Enumerate()
            .Where(card => !card.Software)
            .Select(card => card.Name)
    ];

    public int ScaleOf(IReadOnlyList<LocalScreen> screens, int index) => 100;

    public bool Elevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public IReadOnlyList<string> Notes() => [];
}
