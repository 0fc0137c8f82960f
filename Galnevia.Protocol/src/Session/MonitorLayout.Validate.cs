/*
 * Holds the rules a set of panes must meet to be one MonitorLayout: one to 16 of them, each with a
 * nonzero size, no id twice, and exactly one primary. Validate gives the first rule broken, in
 * that order and in list order, as the text the constructor throws with; TryCreate and the codec's
 * reading of StartSession refuse the same sets.
 */
namespace Galnevia.Protocol.Session;

public sealed partial class MonitorLayout
{
    /// <summary>Why the panes cannot be one layout, or null when they can.</summary>
    private static string? Validate(MonitorDescriptor[] monitors)
    {
        if (monitors.Length is < 1 or > MaxMonitors)
        {
            return $"A session has 1 to {MaxMonitors} monitors.";
        }

        var primaries = 0;
        for (var i = 0; i < monitors.Length; i++)
        {
            if (monitors[i].Width == 0 || monitors[i].Height == 0)
            {
                return "Monitor width and height must be non-zero.";
            }

            for (var previous = 0; previous < i; previous++)
            {
                if (monitors[previous].Id == monitors[i].Id)
                {
                    return "Monitor ids must be distinct.";
                }
            }

            if (monitors[i].Primary)
            {
                primaries++;
            }
        }

        // Primary takes the one pane marked primary, so a layout has exactly one.
        return primaries == 1 ? null : "A layout has exactly one primary monitor.";
    }
}
