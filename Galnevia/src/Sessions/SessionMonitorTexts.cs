/*
 * Supplies the monitor picker's texts: the button label, one menu item per monitor and a note on
 * the last switch. Monitors are numbered from one by adding one to the zero-based id.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Localization;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Sessions;

/// <summary>The texts of the choice of a monitor of the remote PC.</summary>
internal static class SessionMonitorTexts
{
    /// <summary>
    /// While a switch is running, the label shows that instead of the selected monitor.
    /// </summary>
    public static string Button(MonitorSelectionState state)
        => state.Switching ? Tr.T("Switching monitor...") : Tr.F("Monitor {0}", state.Selected + 1);

    /// <summary>
    /// A blank name leaves out the named part, e.g. id 1 at 2560 x 1440 gives "Monitor 2 (2560 x
    /// 1440)".
    /// </summary>
    public static string Item(SessionMonitor monitor)
        => string.IsNullOrWhiteSpace(monitor.Name)
            ? Tr.F("Monitor {0} ({1} x {2})", monitor.Id + 1, monitor.Width, monitor.Height)
            : Tr.F("Monitor {0}: {1} ({2} x {3})", monitor.Id + 1, monitor.Name, monitor.Width, monitor.Height);

    /// <summary>The outcome of the last switch, or nothing while switching or when there is nothing to say.</summary>
    public static string? Result(MonitorSelectionState state) => state.Switching ? null : state.Result switch
    {
        MonitorSelectionStatus.Restored => Tr.T("The previous monitor was restored."),
        MonitorSelectionStatus.Refused or MonitorSelectionStatus.Busy => Tr.T("The monitor could not be switched."),
        MonitorSelectionStatus.Stale => Tr.T("The monitors changed. Choose a monitor again."),
        _ => null,
    };
}
