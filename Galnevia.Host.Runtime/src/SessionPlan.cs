/*
 * Extension methods that hold a session to a ticket's plan. Frame rate and monitor requests are
 * clamped to the plan's caps rather than refused. A device's input is allowed only when the plan's
 * grant flags include that device's grant, and kinds with no mapped grant ask for none. A summary
 * of the limits is formatted for refusal logs. A zero cap means no limit, so every check tests for
 * zero first.
 */
namespace Galnevia.Host.Runtime;

using System.Globalization;
using Galnevia.Crypto.Tickets;
using Galnevia.Protocol.Session;

/// <summary>
///   How a ticket's plan caps a session, and how a stream must answer it.
/// </summary>
/// <remarks>
///   <para>
///     Clamping rather than refusing: a ticket is <i>never refused</i> for asking too much,
///     only granted the most of it the plan pays for.
///   </para>
///   <para>
///     <b>A cap without a limit is no cap.</b> Every cap below treats zero as <i>not told</i>,
///     not as "nothing at all".
///   </para>
/// </remarks>
internal static class SessionPlan
{
    /// <summary>The refusal still sent when a grant itself isn't held.</summary>
    public const string Refusal = "plan";

    /// <summary>The <see cref="EndReason"/> behind that refusal.</summary>
    public const EndReason ByeReason = EndReason.PlanLimit;

    /// <summary>
    ///   Clamps a fps request to the plan's cap; a request without a limit (zero) takes the
    ///   cap itself.
    /// </summary>
    public static byte Fit(this TicketLimits limits, byte fps)
        => limits.MaxFps is 0 || fps is not 0 && fps <= limits.MaxFps ? fps : (byte)Math.Min(limits.MaxFps, (ushort)255);

    /// <summary>
    ///   Trims the request down to the plan's monitor count, or returns it unchanged when it
    ///   fits. The non-primary monitors go first; the primary always stands.
    /// </summary>
    public static MonitorLayout Fit(this TicketLimits limits, MonitorLayout layout)
    {
        // With no monitor cap, or a layout already within it, the given layout is returned
        // unchanged; a new layout is built only when trimming is needed.
        if (limits.MaxMonitors is 0 || layout.Count <= limits.MaxMonitors)
        {
            return layout;
        }

        // Monitors past the cap are dropped from the end; the primary is never dropped.
        var monitors = layout.Monitors.ToList();
        // Walks backwards so that RemoveAt never shifts an index still to be visited, and stops
        // once the count reaches the cap. For example, four monitors with the primary first and a
        // cap of two lose the fourth and then the third. Primaries are skipped, so a layout whose
        // primaries alone exceed the cap stays above it.
        for (var index = monitors.Count - 1; index >= 0 && monitors.Count > limits.MaxMonitors; index--)
        {
            if (!monitors[index].Primary)
            {
                monitors.RemoveAt(index);
            }
        }

        return new MonitorLayout(monitors);
    }

    /// <summary>The grant, or nothing at all.</summary>
    public static bool Allows(this TicketLimits limits, TicketGrants grant)
        => (limits.Grants & grant) == grant;

    /// <summary>The device's own grant.</summary>
    public static bool Allows(this TicketLimits limits, DeviceKind kind)
        => limits.Allows(kind switch
        {
            DeviceKind.Microphone => TicketGrants.Microphone,
            DeviceKind.Camera => TicketGrants.Camera,
            DeviceKind.Speaker => TicketGrants.Audio,
            DeviceKind.Printer => TicketGrants.Printers,
            _ => TicketGrants.None
        });

    /// <summary>How a refusal logs its cap.</summary>
    public static string Describe(this TicketLimits limits)
        => $"plan {limits.Plan}, monitors {Limit(limits.MaxMonitors)}, fps {Limit(limits.MaxFps)}"
         + $", grants {limits.Grants}";

    /// <summary>
    /// Shows zero as the no-limit phrase and any other cap as an invariant-culture number, so log
    /// lines read the same under every locale.
    /// </summary>
    private static string Limit(int limit)
        => limit is 0 ? "without a limit" : limit.ToString(CultureInfo.InvariantCulture);
}
