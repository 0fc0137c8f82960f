/*
 * Works out one frame rate for a Shown layout by pairing the client's layout monitors with the
 * PC's reported ones by index, and supplies the fixed rule text and a plan's rate line. Of is the
 * calculation; Line only formats a ConnectPlan's existing Fps.
 */
using Galnevia.Client.Localization;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Layout;

/// <summary>
/// How fast the frames of a Shown session, as the slower of the two: the PC's monitor and
/// your own. Neither is asked for.
/// </summary>
internal static class OpenRates
{
    /// <summary>
    /// The frames of a layout: the fastest of its monitors, each as the slower of yours and
    /// the PC's. A monitor the PC has not reported takes your screen's rate.
    /// </summary>
    public static int Of(IReadOnlyList<HostMonitor> pcMonitors, MonitorLayout layout)
    {
        ArgumentNullException.ThrowIfNull(pcMonitors);
        ArgumentNullException.ThrowIfNull(layout);
        // Starting at 0 means an empty layout ends at 0, which the clamp raises to 1.
        var frames = 0;
        for (var i = 0; i < layout.Monitors.Count; i++)
        {
            var mine = layout.Monitors[i].RefreshHz;
            // Pairing is by position only, so a layout with more monitors than the PC reported
            // gives theirs = 0 for the extras.
            var theirs = i < pcMonitors.Count ? pcMonitors[i].RefreshHz : 0;
            // Example: mine 60 with theirs 144 gives 60, mine 120 with theirs 0 gives 120, and
            // across both monitors the maximum, 120, wins.
            frames = Math.Max(frames, theirs > 0 ? Math.Min(theirs, mine) : mine);
        }

        // Keeps the result between 1 and 240: a total of 0 becomes 1 and 300 becomes 240.
        return Math.Clamp(frames, 1, 240);
    }

    /// <summary>The rule in words: what the form shows beside the rate.</summary>
    public static string Rule =>
        Tr.T("In Shown, as many frames a second as the slower of the PC's monitor and your screen shows: they are not chosen.");

    /// <summary>What the rate of a plan is, in one line: "at most" while the PC has reported no monitors.</summary>
    public static string Line(ConnectPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Only the wording changes: with no PC monitors listed the rate is prefixed "at most", and
        // Fps is printed unchanged either way.
        return plan.PcMonitors.Count == 0
            ? Tr.F("As the slower of the PC's monitor and your screen: at most {0}.", plan.Fps)
            : Tr.F("As the slower of the PC's monitor and your screen: {0}.", plan.Fps);
    }
}
