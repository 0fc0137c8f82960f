/*
 * Reports the ticket's limits on one line and trims a session request to them. Each limit is
 * checked against the original request but applied to the copy being built, so the monitor,
 * frame-rate and clipboard cuts stack. A limit of zero means no limit, and a link-only request
 * passes through untouched.
 */
using Galnevia.Crypto.Tickets;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

/// <summary>
/// Explains the ticket of the session, and keeps the request inside it.
/// </summary>
internal static class SessionPlan
{
	/// <summary>
	/// What part of the ticket is bought, on one line, for the screen and the log.
	/// </summary>
	public static string Describe(TicketLimits limits)
	{
		return $"ticket: plan {limits.Plan}, monitors {Limit(limits.MaxMonitors)}, fps {Limit(limits.MaxFps)}, grants {limits.Grants}";
	}

	/// <summary>
	/// The request, held inside the ticket: fewer monitors when the ticket allows fewer (the
	/// primary first, then the first of the layout), no more frames per second than the ticket
	/// allows and no clipboard without the right. Returns the request itself for a link check.
	/// </summary>
	public static SessionParameters Apply(SessionParameters parameters, TicketLimits limits, Action<string>? trace)
	{
		if (parameters.LinkOnly)
		{
			return parameters;
		}

		var held = parameters;

		if (limits.MaxMonitors != 0 && parameters.Layout.Count > limits.MaxMonitors)
		{
			held = WithFewerMonitors(held, limits.MaxMonitors);
			trace?.Invoke($"the ticket allows {limits.MaxMonitors} of the {parameters.Layout.Count} monitors asked for");
		}

		// A requested Fps of 0 is capped as well, so with MaxFps 30 both 0 and 60 become 30. A
		// limit above 255 is clamped to 255 because Fps is a byte.
		if (limits.MaxFps != 0 && (parameters.Fps == 0 || parameters.Fps > limits.MaxFps))
		{
			held = held with { Fps = (byte)Math.Min(limits.MaxFps, (ushort)byte.MaxValue) };
			// The message quotes the original request, so a request for 0 fps reads "30 fps of the
			// 0 asked for".
			trace?.Invoke($"the ticket allows {held.Fps} fps of the {parameters.Fps} asked for");
		}

		if (parameters.Clipboard && (limits.Grants & TicketGrants.Clipboard) == 0)
		{
			held = held with { Clipboard = false };
			trace?.Invoke("the clipboard: not in the ticket of the session, not kept in step");
		}

		return held;
	}

	private static string Limit(int value)
	{
		return value == 0 ? "without limit" : value.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// The request with fewer monitors: the primary kept, then the first other monitors of the
	/// layout in protocol order up to the limit, and the scales of the screens kept with them.
	/// </summary>
	private static SessionParameters WithFewerMonitors(SessionParameters parameters, byte most)
	{
		// With a limit of 2 and monitors B, A (primary), C, the primary A and then B are kept, and
		// the layout lists them in their original order, B then A. Scales whose id matches no kept
		// monitor are dropped, and null scales stay null.
		var monitors = parameters.Layout.Monitors;
		var kept = monitors.Where(monitor => monitor.Primary)
			.Concat(monitors.Where(monitor => !monitor.Primary).Take(most - 1))
			.ToHashSet();

		return parameters with
		{
			Layout = new MonitorLayout(monitors.Where(kept.Contains)),
			Scales = parameters.Scales?.Where(scale => kept.Any(monitor => monitor.Id == scale.Id)).ToList()
		};
	}
}
