/*
 * Starts switching the shown physical monitor only when input is enabled, no switch is already
 * under way, and the session still accepts this id and list revision.
 */
namespace Galnevia.Client.Sessions;

/// <summary>The synchronous part of switching the physical monitor currently shown.</summary>
internal static class SessionMonitorChoice
{
    /// <summary>Begins a choice only if the same, last complete list is still being shown.</summary>
    public static bool Begin(IClientSession? session, Input.SessionInput input,
                             Action release, byte id, uint revision)
    {
        if (session is null || input is null || !input.Enabled || input.ChangingMonitor)
            return false;

        if (!session.PhysicalMonitors.CanSelect(id, revision)) return false;
        input.ChangingMonitor = true;
        bool selected = false;
        try
        {
            release();
            selected = session.SelectPhysicalMonitor(id, revision);
            return selected;
        }
        finally
        {
            // ChangingMonitor stays set only after a successful selection; a false result or an
            // exception clears it.
            if (!selected) input.ChangingMonitor = false;
        }
    }
}
