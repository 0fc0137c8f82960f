/*
 * Turns connect options and this PC's screens into a ConnectPlan. TryPlan checks FPS, quality and
 * scale, then builds a MonitorLayout in one of three ways: it mirrors chosen local screens (picked
 * by ChooseScreens and optionally resized by Scale), uses the single preset, or reads a typed list
 * with TryParseModes and places it in a row with LayoutFromModes. In Open the host's offer takes
 * the place of the buttons: the local-screens route is forced, the monitor count is capped by the
 * offer, FPS comes from OpenRates and no scales are asked for. ScalesFor and AutoScale work out
 * per-monitor render scales, and DescribeCeilings and Describe write a plan as text. All members
 * are static and share only the constants.
 */
using System.Drawing;
using System.Globalization;
using Galnevia.Client.Core;
using Galnevia.Client.Localization;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Layout;

/// <summary>
/// Turns the user's buttons: <em>"1920x1080, 1080x2340, 1200x1920"</em> or <em>"2 monitors at 1280 high"</em>
/// — into the layout that travels to the remote PC, the FPS the sender must run at, and which
/// local monitors of <em>this</em> PC the views show.
///
/// A monitor is described by the resolution the remote side shows it at, exactly as the
/// <see cref="MonitorLayout"/> counts it. Everything below understands that one currency: the
/// presets, the "this PC's resolution" buttons, the hand-made layouts, and — because the guest side
/// must be able to follow — the FPS that is safe to commit to.
/// </summary>
internal static class LayoutPlanner
{
    /// <summary>The smallest width or height of a remote monitor.</summary>
    public const int MinDimension = 16;

    /// <summary>The largest width or height of a remote monitor.</summary>
    public const int MaxDimension = 8192;

    /// <summary>The most frames per second a sender is allowed to commit to → one frame every millisecond.</summary>
    public const int MaxRefreshHz = 1000;

    /// <summary>What a monitor whose refresh rate is unknown is counted at.</summary>
    public const int DefaultRefreshHz = 60;

    /// <summary>The one monitor of the single preset, and of the set after one the PC no longer has.</summary>
    public static MonitorMode SingleMode { get; } = new(1920, 1080, DefaultRefreshHz);

    /// <summary>The heights the "this PC's monitor" presets offer, most detailed first.</summary>
    public static IReadOnlyList<int> StandardHeights { get; } = [2160, 1440, 1080, 900, 720];

    /// <summary>Reads the hand-made layout, or says what is wrong with it.</summary>
    public static bool TryParseModes(string text, out IReadOnlyList<MonitorMode> modes, out string error)
    {
        // The out value must be set on every path, so callers see an empty list whenever the
        // method returns false.
        modes = [];
        var parsed = new List<MonitorMode>();
        // Commas, semicolons and any whitespace all separate monitors, and runs of them collapse,
        // so "1920x1080, 1280x720" and "1920x1080;;1280x720" both give two parts. A null text is
        // read as empty.
        var parts = (text ?? string.Empty).Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            error = Tr.T("Type at least one monitor, for example 1920x1080@60.");
            return false;
        }

        // MonitorLayout.MaxMonitors is the monitor-count limit, so a seventeenth part is refused
        // before any part is parsed.
        if (parts.Length > MonitorLayout.MaxMonitors)
        {
            error = Tr.F("At most {0} monitors are possible.", MonitorLayout.MaxMonitors);
            return false;
        }

        foreach (var part in parts)
        {
            // The first bad part ends parsing and its error is passed straight out. modes stays
            // empty rather than holding the parts read so far.
            if (!TryParseMode(part, out var mode, out error))
            {
                return false;
            }

            parsed.Add(mode);
        }

        modes = parsed;
        error = string.Empty;
        return true;
    }

    /// <summary>The layout a list of modes travels as — positions and ids are given by the client, not typed.</summary>
    public static MonitorLayout LayoutFromModes(IReadOnlyList<MonitorMode> modes)
    {
        // Monitors sit in one row with their tops at 0, and each starts where the previous one
        // ended. Example: 1920x1080 then 1280x720 gives X = 0 and X = 1920. The index is the id,
        // and only the first monitor is primary. The byte and ushort casts depend on the modes
        // already being bounded, as TryParseModes and SingleMode bound them.
        var monitors = new List<MonitorDescriptor>(modes.Count);
        var x = 0;
        for (var index = 0; index < modes.Count; index++)
        {
            var mode = modes[index];
            monitors.Add(new MonitorDescriptor((byte)index, (ushort)mode.Width, (ushort)mode.Height,
                (ushort)mode.RefreshHz, x, 0, index == 0));
            x += mode.Width;
        }

        return new MonitorLayout(monitors);
    }

    /// <summary>This PC's screens in one fixed order — the primary first, then left to right by their real positions.</summary>
    public static IReadOnlyList<LocalScreen> OrderScreens(IReadOnlyList<LocalScreen> screens)
    {
        // Descending order on a bool puts the primary first. Ties break by left edge, then by top
        // edge, so the result does not depend on the order the screens were listed in. Only the
        // first MonitorLayout.MaxMonitors screens are kept, to match the monitor limit.
        return screens.OrderByDescending(screen => screen.Primary)
            .ThenBy(screen => screen.Bounds.X)
            .ThenBy(screen => screen.Bounds.Y)
            .Take(MonitorLayout.MaxMonitors)
            .ToArray();
    }

    /// <summary>How many monitors the current "this PC's monitors" choice would send, at least one.</summary>
    public static int MonitorsOf(IReadOnlyList<LocalScreen> screens)
    {
        // With no screens this still answers 1.
        return Math.Max(1, OrderScreens(screens).Count);
    }

    /// <summary>
    /// The screens to mirror when there are more than asked for: always the primary, then repeatedly
    /// the screen nearest to those already kept, returned in their fixed order.
    /// </summary>
    public static IReadOnlyList<LocalScreen> ChooseScreens(IReadOnlyList<LocalScreen> screens, int count)
    {
        var ordered = OrderScreens(screens);
        // A count of zero or less is read as one. Asking for as many screens as exist, or more,
        // returns all of them, and an empty list returns early here.
        count = Math.Max(1, count);
        if (count >= ordered.Count)
        {
            return ordered;
        }

        // Index 0 is the first screen after ordering, which is the primary when one is flagged, so
        // it is always kept. Each round adds the unkept screen with the smallest squared gap to
        // any kept screen. On a tie the lower index wins, because only a strictly smaller distance
        // replaces best. Example: with the primary at X 0..1920, B starting at 1920 and C at 3840,
        // B's gap is 0, so B is taken before C.
        var keep = new List<int> { 0 };
        while (keep.Count < count)
        {
            var best = -1;
            var bestDistance = long.MaxValue;
            for (var candidate = 1; candidate < ordered.Count; candidate++)
            {
                if (keep.Contains(candidate))
                {
                    continue;
                }

                var distance = keep.Min(kept => Distance(ordered[kept].Bounds, ordered[candidate].Bounds));
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }

            keep.Add(best);
        }

        // Sorting the indices restores OrderScreens order, so the primary stays first and becomes
        // the layout's primary monitor.
        keep.Sort();
        return keep.Select(index => ordered[index]).ToArray();
    }

    /// <summary>
    /// Everything the buttons say, as a plan — or <c>null</c> with <paramref name="error"/> saying why:
    /// a layout with too few monitors, a resolution the remote side forbids, a quality it does not know.
    /// </summary>
    public static bool TryPlan(
        ConnectOptions options,
        IReadOnlyList<LocalScreen> localScreens,
        out ConnectPlan? plan,
        out string error,
        OpenModeOffer? offer = null)
    {
        // Forwards to the overload below and discards the failure kind.
        return TryPlan(options, localScreens, out plan, out error, out _, offer);
    }

    /// <summary>
    /// As <see cref="TryPlan(ConnectOptions,IReadOnlyList{LocalScreen},out ConnectPlan?,out string,OpenModeOffer?)"/>,
    /// but says <em>which</em> reason it failed for in <paramref name="kind"/>, so the connect form
    /// can offer the fallback while it has the user's choices in front of it.
    /// </summary>
    public static bool TryPlan(
        ConnectOptions options,
        IReadOnlyList<LocalScreen> localScreens,
        out ConnectPlan? plan,
        out string error,
        out PlanError kind,
        OpenModeOffer? offer = null)
    {
        plan = null;
        // Every failure reports Invalid unless a branch sets another kind. Only a monitor-less
        // Open offer reports OpenNeedsMonitor, which is what OpenFallback.BeforeConnecting looks
        // for.
        kind = PlanError.Invalid;
        var open = options.Mode == SessionMode.Open;
        // This check runs first, so a PC without a monitor gets the fallback kind even when the
        // rest of its offer is unusable.
        if (open && offer is { WithoutMonitors: true })
        {
            kind = PlanError.OpenNeedsMonitor;
            error = Tr.T("The PC has no monitor now: Shown cannot connect to it, and Hidden is offered instead when you connect.");
            return false;
        }

        // In Open™ there ARE no buttons: the PC's own offers plan it, so the layout, the monitors
        // and the FPS all come from what the host reported.
        if (open && (offer is not { Available: true, Monitors: { Count: > 0 } } && offer is not { OtherAccount: true }))
        {
            error = Tr.T("The remote PC does not offer its screen.");
            return false;
        }

        // Zero means automatic and passes. In Open the typed FPS and scale are not checked,
        // because that mode takes neither of them from the options.
        if (!open && options.Fps is not 0 and (< 1 or > 240))
        {
            error = Tr.F("Frames per second must be {0} to {1}.", 1, 240);
            return false;
        }

        // Quality is checked in both modes because the plan carries options.Quality either way.
        if (options.Quality is not (QualityStrategy.Low or QualityStrategy.High))
        {
            error = Tr.T("Unknown quality.");
            return false;
        }

        if (!open && options.Scale is not 0 and (< 100 or > 500))
        {
            error = Tr.F("The scale must be {0} to {1} percent.", 100, 500);
            return false;
        }

        MonitorLayout layout;
        IReadOnlyList<LocalScreen> chosen = [];
        // Open ignores options.Layout and always takes the local-screens route, because pcMonitors
        // below is cut to the number of screens chosen here.
        switch (open ? LayoutChoice.AsMyMonitors : options.Layout)
        {
            case LayoutChoice.AsMyMonitors:
            {
                // In Open™ the PC says how many monitors it has: even when this client could mirror
                // more, the open desktop is the PC's, and it is what arrives.
                var want = open && offer!.Monitors.Count > 0
                    ? Math.Min(Math.Max(1, options.Monitors), offer.Monitors.Count)
                    : options.Monitors;
                // In Open the wanted count is at least 1 and at most the offer's monitor count.
                // Otherwise options.Monitors is passed as is, and ChooseScreens raises it to 1
                // when needed. An empty result only comes from an empty localScreens.
                chosen = ChooseScreens(localScreens, want);
                if (chosen.Count == 0)
                {
                    error = Tr.T("No monitor of this PC could be found.");
                    return false;
                }

                // places starts as the screens' real desktop rectangles, so without a chosen
                // resolution the layout keeps their real positions and sizes.
                var places = chosen.Select(screen => screen.Bounds).ToArray();
                if (!open && options.Resolution != 0)
                {
                    // "This PC's primary monitor" sets the height; every other monitor follows
                    // proportionally, so that what you see is what is sent.
                    places = Scale(places, options.Resolution);
                    // The check runs after scaling so that it also covers every derived width and
                    // height. Example: a 3840x2160 primary with a 1080x1920 portrait screen beside
                    // it, at Resolution 1080, gives factor 0.5, so the sizes become 1920x1080 and
                    // 540x960, both in range.
                    if (options.Resolution is < MinDimension or > MaxDimension
                        || places.Any(place => place.Width is < MinDimension or > MaxDimension
                                               || place.Height is < MinDimension or > MaxDimension))
                    {
                        error = Tr.F(
                            "The monitors of this PC cannot be made {0} pixels high: a remote monitor must be {1} to {2} pixels.",
                            options.Resolution, MinDimension, MaxDimension);
                        return false;
                    }
                }

                var monitors = new List<MonitorDescriptor>(chosen.Count);
                for (var index = 0; index < chosen.Count; index++)
                {
                    var screen = chosen[index];
                    // This checks the real bounds. When no resolution was chosen these are exactly
                    // the sizes sent, which keeps the ushort casts below in range.
                    if (screen.Bounds.Width is < MinDimension or > MaxDimension ||
                        screen.Bounds.Height is < MinDimension or > MaxDimension)
                    {
                        error = Tr.F("The monitor {0} ({1}x{2}) is outside the supported {3} to {4} pixels.",
                            screen.DeviceName, screen.Bounds.Width, screen.Bounds.Height, MinDimension, MaxDimension);
                        return false;
                    }

                    // A rate of 0, a negative rate or one above MaxRefreshHz is replaced by
                    // DefaultRefreshHz, so a screen reporting 0 Hz is sent at 60.
                    var refreshHz = screen.RefreshHz is >= 1 and <= MaxRefreshHz ? screen.RefreshHz : DefaultRefreshHz;
                    var place = places[index];
                    monitors.Add(new MonitorDescriptor((byte)index, (ushort)place.Width, (ushort)place.Height,
                        (ushort)refreshHz, place.X, place.Y, index == 0));
                }

                layout = new MonitorLayout(monitors);
                break;
            }

            case LayoutChoice.Single1080p:
                // The preset is one monitor at the origin. chosen stays empty, so ScalesFor asks
                // for no automatic scales.
                layout = LayoutFromModes([SingleMode]);
                break;

            case LayoutChoice.Custom:
                // A parse failure's message goes straight to the caller, with kind still Invalid.
                if (!TryParseModes(options.CustomLayout, out var modes, out error))
                {
                    return false;
                }

                layout = LayoutFromModes(modes);
                break;

            default:
                error = Tr.T("Unknown layout.");
                return false;
        }

        // In Open™ the PC's own monitors travel with the plan, one for each local screen chosen.
        IReadOnlyList<Galnevia.Protocol.HostMonitor> pcMonitors = open
            ? new List<Galnevia.Protocol.HostMonitor>(offer!.Monitors.Take(chosen.Count))
            : [];
        // Outside Open, 0 means the highest refresh rate in the layout, which FpsOfTheMonitors
        // clamps to 1..240. A typed value has already been held to 1..240, so the byte cast below
        // keeps it intact.
        var fps = open
            ? OpenRates.Of(pcMonitors, layout)
            : options.Fps == 0 ? FpsOfTheMonitors(layout) : options.Fps;
        // In Open™ the scale is the PC's own screen: it has already been rendered at it, so there is
        // nothing to render here — and asking for a scale is what would make it one.
        plan = new ConnectPlan(options, layout, chosen, (byte)fps, options.Quality) { PcMonitors = pcMonitors, Scales = open ? null : ScalesFor(options, layout, chosen) };
        // On success error is empty and kind is None.
        error = string.Empty;
        kind = PlanError.None;
        return true;
    }

    /// <summary>
    /// The per-monitor render scale this plan asks for. A scale the user typed applies to every
    /// monitor; otherwise an "Automatic" preset picks one per monitor from this machine's own screen
    /// scale and the height the monitor will be sent at, and everything else asks for the native image.
    /// </summary>
    public static IReadOnlyList<MonitorScale> ScalesFor(ConnectOptions options, MonitorLayout layout, IReadOnlyList<LocalScreen> screens)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(screens);
        // A typed scale (held to 100..500 when TryPlan is the caller) is applied to every monitor
        // by its id.
        if (options.Scale != 0)
        {
            return layout.Monitors.Select(monitor => new MonitorScale(monitor.Id, (ushort)options.Scale)).ToArray();
        }

        // Automatic scales match local screens to monitors by index, so they need one screen per
        // monitor. Any other layout, or fewer screens than monitors, gives an empty list.
        if (options.Layout is not LayoutChoice.AsMyMonitors || screens.Count < layout.Count)
        {
            return [];
        }

        return layout.Monitors
            .Select((monitor, index) => new MonitorScale(monitor.Id, (ushort)AutoScale(screens[index], monitor.Height)))
            .ToArray();
    }

    /// <summary>How finely the receiving window has to be drawn for one local monitor, as a percent-by-100 scale.</summary>
    public static int AutoScale(LocalScreen screen, int remoteHeight)
    {
        // A screen with an unknown scale counts as 100 percent, and a missing height gives a ratio
        // of 1. Example: local scale 150 on a 2160-high screen sent at 1080 gives 150 × 0.5 = 75,
        // which is then passed to MonitorScale.Nearest.
        var localScale = screen.Scale > 0 ? screen.Scale : 100;
        var relative = screen.Bounds.Height > 0 && remoteHeight > 0
            ? (double)remoteHeight / screen.Bounds.Height
            : 1.0;
        return MonitorScale.Nearest(localScale * relative);
    }

    /// <summary>
    /// The resolutions the size-of-this-PC's-monitor presets offer, for the primary monitor of
    /// <paramref name="main"/>: its own height, kept adjacent to the industry tiers below it and above
    /// it, every width whose aspect is kept exact and even, and only the ones the remote side will
    /// accept. There is no "Native" entry: the whole point of this control is that the remote client
    /// is usually a different, smaller device, and a monitor's ~4000 pixels would never fit it.
    /// </summary>
    public static IReadOnlyList<Size> ResolutionsFor(Rectangle main)
    {
        // A screen without a usable size gets no presets.
        if (main.Width <= 0 || main.Height <= 0)
        {
            return [];
        }

        // The screen's own height joins the standard tiers, and Distinct drops it when it already
        // is one. Each height gets the width that keeps the screen's aspect, rounded to an even
        // number. Example: a 2560x1600 screen adds 1600, and 1080 becomes 2560 × 1080 / 1600 =
        // 1728 wide. Sizes outside MinDimension..MaxDimension are dropped.
        var resolutions = StandardHeights
            .Append(main.Height)
            .Distinct()
            .OrderByDescending(height => height)
            .Select(height => new Size(Even(main.Width * ((double)height / main.Height)), height))
            .Where(size => size.Width is >= MinDimension and <= MaxDimension
                           && size.Height is >= MinDimension and <= MaxDimension)
            .ToArray();
        return resolutions;
    }

    /// <summary>
    /// Every monitor's rectangle, scaled to a target height while keeping each monitor's own aspect
    /// ratio and the whole virtual desktop's proportions — exactly what "each monitor at 4K" asks for.
    /// Widths are kept even, because the sender cuts the frames in two and an odd width loses a pixel
    /// the planner would not otherwise know about.
    /// </summary>
    public static Rectangle[] Scale(IReadOnlyList<Rectangle> bounds, int height)
    {
        ArgumentNullException.ThrowIfNull(bounds);
        // With no monitors, or a first monitor with no height, there is no factor, so the
        // rectangles come back unchanged.
        if (bounds.Count == 0 || bounds[0].Height <= 0)
        {
            return bounds.ToArray();
        }

        // The factor comes from the first rectangle, which is the primary in TryPlan's order. The
        // first monitor's height is set to the target made even, not computed through the factor,
        // so rounding cannot move it off the height asked for.
        var factor = (double)height / bounds[0].Height;
        var sizes = bounds.Select((place, index) => new Size(
            Even(place.Width * factor),
            index == 0 ? Even(height) : Even(place.Height * factor))).ToArray();
        var scaled = new Rectangle?[bounds.Count];
        // Only the first monitor is placed by scaling its position directly. It is the anchor
        // every other placement builds on.
        scaled[0] = new Rectangle(
            (int)Math.Round(bounds[0].X * factor),
            (int)Math.Round(bounds[0].Y * factor),
            sizes[0].Width, sizes[0].Height);

        // Every other monitor is laid next to the scaled position of the monitor it already touches,
        // on its own edge — aligned at its own left or top, so the descriptor's rule holds. Looping
        // until nothing changes reaches every monitor of a connected desktop; a monitor touching none
        // of them keeps its proportional position.
        var changed = true;
        // Each pass either places at least one more monitor or ends the loop, so it runs at most
        // once per monitor plus once more. Touching is tested on the original rectangles, and a
        // monitor is placed beside the first already-placed neighbour in index order.
        while (changed)
        {
            changed = false;
            for (var i = 1; i < bounds.Count; i++)
            {
                if (scaled[i] is not null)
                {
                    continue;
                }

                for (var j = 0; j < bounds.Count; j++)
                {
                    if (scaled[j] is not { } near || !Touch(bounds[i], bounds[j]))
                    {
                        continue;
                    }

                    scaled[i] = Beside(bounds[i], sizes[i], bounds[j], near, factor);
                    changed = true;
                    break;
                }
            }
        }

        // Monitors never reached keep their position scaled by the factor, together with their
        // even size.
        return bounds.Select((place, i) => scaled[i] ?? new Rectangle(
            (int)Math.Round(place.X * factor), (int)Math.Round(place.Y * factor), sizes[i].Width, sizes[i].Height)).ToArray();
    }

    /// <summary>The frame rate a layout can be sent at — the highest native refresh rate of its monitors.</summary>
    public static int FpsOfTheMonitors(MonitorLayout layout)
    {
        // An empty layout has a highest rate of 0 and is raised to 1. Rates above 240 are cut to
        // 240, the same limit as a typed FPS.
        ArgumentNullException.ThrowIfNull(layout);
        var highest = 0;
        foreach (var monitor in layout.Monitors)
        {
            highest = Math.Max(highest, monitor.RefreshHz);
        }

        return Math.Clamp(highest, 1, 240);
    }

    /// <summary>
    /// What the plan asks of the network: the bitrate each monitor's stream starts at or is capped at,
    /// worked out for each monitor at its own size and frame rate.
    /// </summary>
    public static string DescribeCeilings(ConnectPlan plan)
    {
        // Each monitor's rate is the plan's FPS capped at that monitor's refresh rate. kbps become
        // Mbit/s with one decimal below 10 Mbit/s and none from 10 up. Example: 8500 kbps reads
        // 8.5 and 12400 reads 12.
        ArgumentNullException.ThrowIfNull(plan);
        // Each monitor's own ceiling: the host picks it per monitor, and a screen that is only half as
        // full asks for half as much.
        var ceilings = plan.Layout.Monitors
            .Select(monitor => QualityStrategies.StartKbps(plan.Quality, monitor.Width, monitor.Height,
                Math.Min(plan.Fps, monitor.RefreshHz)))
            .Select(kbps => Written((kbps / 1000.0).ToString(kbps >= 10000 ? "0" : "0.0", CultureInfo.InvariantCulture)))
            .ToArray();
        // Whether this quality's bitrate moves decides between the "starts at" and the "up to"
        // wording.
        var shifting = QualityStrategies.Moves(plan.Quality);

        // Every monitor is the same: say it once, as the single figure the cap always was.
        if (ceilings.Distinct().Count() == 1)
        {
            // The "a monitor" wording is used only when several monitors share one figure. A
            // single monitor gets the bare figure.
            var average = ceilings.Length > 1;
            if (shifting)
            {
                return average
                    ? Tr.F("starts at {0} Mbit/s a monitor", ceilings[0])
                    : Tr.F("starts at {0} Mbit/s", ceilings[0]);
            }

            return average
                ? Tr.F("up to {0} Mbit/s a monitor", ceilings[0])
                : Tr.F("up to {0} Mbit/s", ceilings[0]);
        }

        // Different figures are listed in layout order. Russian uses a semicolon because Written
        // turns its decimal point into a comma.
        var list = string.Join(Tr.Language == UiLanguage.Russian ? "; " : ", ", ceilings);
        return shifting ? Tr.F("starts at {0} Mbit/s", list) : Tr.F("up to {0} Mbit/s", list);
    }

    private static int Even(double pixels)
    {
        // Rounds to the nearest even number, but never below MinDimension. Example: 1727.6 gives
        // 1728, and 5 gives 16.
        return Math.Max(MinDimension, (int)Math.Round(pixels / 2.0) * 2);
    }

    private static bool Touch(Rectangle a, Rectangle b)
    {
        // Two rectangles touch when they share a vertical edge and their vertical spans meet, or
        // share a horizontal edge and their horizontal spans meet. Because the span tests use <=,
        // a shared corner alone also counts, but overlapping rectangles do not.
        return (a.Right == b.Left || b.Right == a.Left)
                   && a.Top <= b.Bottom && b.Top <= a.Bottom
               || (a.Bottom == b.Top || b.Bottom == a.Top)
                   && a.Left <= b.Right && b.Left <= a.Right;
    }

    /// <summary>One monitor's scaled rectangle, next to the scaled monitor it touches.</summary>
    private static Rectangle Beside(Rectangle monitor, Size size, Rectangle other, Rectangle otherScaled, double factor)
    {
        // An edge contact snaps the scaled monitor flush against the neighbour's scaled edge, so
        // rounding leaves no gap or overlap between them. Along the other axis the original offset
        // from the neighbour is scaled by the factor.
        var left = monitor.Left == other.Right ? otherScaled.Right
            : monitor.Right == other.Left ? otherScaled.Left - size.Width
            // Touching at a corner: keep a proportional offset instead.
            : otherScaled.Left + (int)Math.Round((monitor.Left - other.Left) * factor);
        var top = monitor.Top == other.Bottom ? otherScaled.Bottom
            : monitor.Bottom == other.Top ? otherScaled.Top - size.Height
            : otherScaled.Top + (int)Math.Round((monitor.Top - other.Top) * factor);
        return new Rectangle(left, top, size.Width, size.Height);
    }

    private static long Distance(Rectangle a, Rectangle b)
    {
        // Each axis gives the gap between the spans, or zero where they overlap, so touching or
        // overlapping monitors are at distance 0. The squares are taken in long arithmetic.
        var dx = Math.Max(0, Math.Max(a.Left - b.Right, b.Left - a.Right));
        var dy = Math.Max(0, Math.Max(a.Top - b.Bottom, b.Top - a.Bottom));
        return (long)dx * dx + (long)dy * dy;
    }

    private static string Written(string number)
    {
        // The number was formatted with the invariant culture, so the separator to swap is always
        // a point.
        return Tr.Language == UiLanguage.Russian ? number.Replace('.', ',') : number;
    }

    /// <summary>A layout, written for the user: "2 monitors: 1920x1080@60, 2160x3840@60".</summary>
    public static string Describe(MonitorLayout layout)
    {
        var builder = new System.Text.StringBuilder();
        // Tr.Count picks the singular or plural wording from the count. Each monitor then follows
        // as WidthxHeight@Hz, in layout order.
        builder.Append(Tr.Count(layout.Count, "{0} monitor", "{0} monitors")).Append(": ");
        for (var index = 0; index < layout.Monitors.Count; index++)
        {
            var monitor = layout.Monitors[index];
            if (index > 0)
            {
                builder.Append(", ");
            }

            builder.Append(monitor.Width).Append('x').Append(monitor.Height).Append('@').Append(monitor.RefreshHz);
        }

        return builder.ToString();
    }

    /// <summary>One monitor, written as <c>1920x1080</c> or <c>1920x1080@60</c>.</summary>
    private static bool TryParseMode(string part, out MonitorMode mode, out string error)
    {
        mode = default;
        // Everything after the first @ is the rate. Without an @ the rate is absent and
        // DefaultRefreshHz is used.
        var at = part.IndexOf('@');
        var size = at < 0 ? part : part[..at];
        var rate = at < 0 ? null : part[(at + 1)..];
        // The first x, X or × splits width from height, and there must be something on both sides
        // of it. NumberStyles.None allows no sign or spaces, so "+1920x1080" fails. Example:
        // "2560X1440@144" gives 2560, 1440 and 144.
        var x = size.IndexOfAny(['x', 'X', '×']);
        if (x <= 0 || x == size.Length - 1
            || !int.TryParse(size.AsSpan(0, x), NumberStyles.None, CultureInfo.InvariantCulture, out var width)
            || !int.TryParse(size.AsSpan(x + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var height))
        {
            error = Tr.F("\"{0}\" is not a monitor. Write it as 1920x1080@60.", part);
            return false;
        }

        var refreshHz = DefaultRefreshHz;
        // An empty rate after the @, or one such as "60Hz", fails int.TryParse and is refused.
        if (rate is not null && !int.TryParse(rate, NumberStyles.None, CultureInfo.InvariantCulture, out refreshHz))
        {
            error = Tr.F("\"{0}\" has no valid refresh rate after the @.", part);
            return false;
        }

        // Ranges are checked only after parsing, so a number too large for int fails as malformed
        // rather than as out of range.
        if (width is < MinDimension or > MaxDimension || height is < MinDimension or > MaxDimension)
        {
            error = Tr.F("\"{0}\": width and height must be {1} to {2} pixels.", part, MinDimension, MaxDimension);
            return false;
        }

        if (refreshHz is < 1 or > MaxRefreshHz)
        {
            error = Tr.F("\"{0}\": the refresh rate must be 1 to {1} Hz.", part, MaxRefreshHz);
            return false;
        }

        mode = new MonitorMode(width, height, refreshHz);
        error = string.Empty;
        return true;
    }
}
