/*
 * Why LayoutPlanner.TryPlan refused: None on success, OpenNeedsMonitor for a shown session to a
 * PC without a monitor (the one refusal that offers the hidden fallback), Invalid for the rest.
 */
namespace Galnevia.Client.Layout;

/// <summary>The kind of reason a plan was refused.</summary>
internal enum PlanError
{
    /// <summary>The plan was made.</summary>
    None,

    /// <summary>The choices, the screens or the PC's offer cannot be planned.</summary>
    Invalid,

    /// <summary>A shown session was asked of a PC that has no monitor now.</summary>
    OpenNeedsMonitor
}
