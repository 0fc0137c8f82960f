/*
 * Puts the placard on the monitor given to ShowAsync and reports whether that monitor still
 * reaches a physical output. ShowAsync and HideAsync each run as a step on the dedicated thread.
 * Show looks the monitor up among the active, non-empty display targets, builds the text and a
 * rectangle that keeps the pointer on the other virtual monitors, and hands both to the window.
 * Hide clears the record and takes the window down. The monitor last shown is kept in a volatile
 * field, which CanShowRecording reads from any thread, together with the window's own state,
 * before it asks the display topology.
 */
using System.Runtime.InteropServices;
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Displays;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// The placard on the client's virtual monitor: a black span carrying the name of the PC and of
/// the person to whom the remote session is being given away.
///
/// Each show and hide runs as a step on a dedicated thread (<c>DedicatedThread</c>), which is how
/// <see cref="IPlacard"/> — being asynchronous — is implemented.
/// </summary>
internal sealed class PlacardAdapter : IPlacard, IDisposable
{
    private readonly PlacardWindow _window;
    private readonly Func<IReadOnlyList<DisplayTarget>> _queryTargets;
    private readonly Func<string> _pcName;
    private readonly ILogger _logger;

    /// <summary>
    /// Set on the dedicated thread after a successful show and cleared by hide. It is volatile
    /// because CanShowRecording reads it from other threads. Null means no placard is up.
    /// </summary>
    private volatile VirtualDisplay? _shown;

    [DllImport("kernel32.dll", EntryPoint = "GetSystemDefaultUILanguage")]
    private static extern ushort GetSystemDefaultUILanguage();

    /// <summary>
    /// Whether the client's monitor is still a physical output the person at this PC sees.
    ///
    /// The presenter asks before saying the recording marker is on screen: the marker lives on the client's
    /// virtual monitor, and when nothing draws that monitor the marker is not on any output at all.
    /// </summary>
    internal bool CanShowRecording()
    {
        // Read once into a local, so all the later checks use the same monitor even if a hide runs
        // meanwhile.
        VirtualDisplay? monitor = _shown;
        if (monitor is null || !_window.IsShown)
        {
            return false;
        }

        // The targets and clone groups are queried afresh on every call, so the answer follows any
        // topology change made since the placard went up.
        return OnPhysicalOutput(
            _queryTargets(),
            DisplayConfig.QueryCloneGroups(),
            (monitor.AdapterLuid, monitor.TargetId));
    }

    /// <summary>
    /// Whether a monitor's picture leaves this PC for a person to see.
    ///
    /// It needs an active physical output, and the topology behind it must show the monitor there.
    /// </summary>
    internal static bool OnPhysicalOutput(
        IReadOnlyList<DisplayTarget> targets,
        IReadOnlyDictionary<(long Adapter, uint Target), AwarePath> groups,
        (long Adapter, uint Target) monitor)
    {
        // With no active physical target at all, nothing leaves the PC, however the monitor is
        // placed.
        if (DisplayTopologyAdapter.ActivePhysicalTarget(targets, groups) is null)
        {
            return false;
        }

        return DisplayTopology.ShowsPlacard(targets, groups, monitor);
    }

    /// <summary>
    /// Keeps the marker on, and removes it when <paramref name="lost"/> reports the monitor gone.
    /// The returned handle takes the marker away when it is disposed.
    /// </summary>
    internal IDisposable ShowRecording(string title, string hint, Action lost)
        => _window.ShowRecording(title, hint, lost);

    public PlacardAdapter(PlacardWindow window, ILogger logger)
        : this(
            window,
            () => DisplayConfig.Query(false).Targets,
            () => Environment.MachineName,
            logger)
    {
    }

    /// <summary>
    /// Everything the placard consults, made injectable: where the monitors are, what the PC is
    /// called, and the window itself — so the two decisions it makes can be tested on their own.
    /// </summary>
    internal PlacardAdapter(
        PlacardWindow window,
        Func<IReadOnlyList<DisplayTarget>> queryTargets,
        Func<string> pcName,
        ILogger logger)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));
        _queryTargets = queryTargets ?? throw new ArgumentNullException(nameof(queryTargets));
        _pcName = pcName ?? throw new ArgumentNullException(nameof(pcName));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public ValueTask<StepResult> ShowAsync(
        VirtualDisplay monitor, PlacardContent content, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(monitor);
        ArgumentNullException.ThrowIfNull(content);

        return DedicatedThread.RunStep("show placard", () =>
        {
            // Targets are queried inside the step, so the monitor's place is read on the dedicated
            // thread at the moment of showing.
            IReadOnlyList<DisplayTarget> targets = _queryTargets();

            DisplayTarget? target = null;
            var others = new List<DisplayTarget>();
            foreach (DisplayTarget candidate in targets)
            {
                // Inactive or zero-sized targets can be neither the placard's monitor nor a place
                // for the pointer.
                if (!candidate.Active || candidate.Width <= 0 || candidate.Height <= 0)
                {
                    continue;
                }

                // The monitor is matched by adapter LUID and target id together. A target that is
                // not it but is virtual becomes a candidate for keeping the pointer, and physical
                // targets are never added.
                if (candidate.AdapterLuid == monitor.AdapterLuid && candidate.TargetId == monitor.TargetId)
                {
                    target = candidate;
                }
                else if (candidate.IsVirtual)
                {
                    others.Add(candidate);
                }
            }

            // Also reached when the monitor exists but is inactive or has no size, since those
            // targets were skipped above.
            if (target is null)
            {
                return StepResult.Failure("the placard monitor is not active");
            }

            PixelRect bounds = PixelRect.FromSize(target.X, target.Y, target.Width, target.Height);

            // The pointer is kept on the other virtual monitors, away from the placard's own.
            PixelRect? keep = KeepWithin(others, bounds);

            // _shown is set only after Show returns, so a throwing Show leaves the previous record
            // in place.
            _window.Show(bounds, TextOf(content, _pcName(), SpeaksRussian), keep);
            _shown = monitor;
            _logger.LogInformation(
                "Placard shown at {Bounds} for '{Client}'; the pointer is kept within {Keep}",
                bounds, content.ClientName, keep);
            return StepResult.Success;
        }, cancellationToken);
    }

    // Russian when the system's UI language is Russian, English otherwise.
    internal static bool SpeaksRussian => (GetSystemDefaultUILanguage() & 0x3FF) == 0x19;

    /// <summary>
    /// What the placard says, in Russian or in English.
    /// </summary>
    internal static PlacardText TextOf(PlacardContent content, string pcName, bool russian = false) => russian
        ? new PlacardText(
            $"Этот ПК используется удалённо",
            $"{content.ClientName}  ·  с {content.Since.ToLocalTime():HH:mm}",
            "Нажмите Enter, чтобы войти здесь. Удалённая сессия завершится.",
            Brand: "Galnevia",
            PcName: pcName)
        : new PlacardText(
            $"This PC is in use remotely",
            $"{content.ClientName}  ·  since {content.Since.ToLocalTime():HH:mm}",
            "Press Enter to sign in here. The remote session will end.",
            Brand: "Galnevia",
            PcName: pcName);

    /// <summary>
    /// The part of the setup the pointer may stand on while the placard is up — the virtual monitors that do
    /// not overlap the placard.
    ///
    /// The placard stands on the client's own monitor, and the pointer is kept within the setup minus that
    /// monitor while a placard is up.
    /// </summary>
    internal static PixelRect? KeepWithin(IReadOnlyList<DisplayTarget> virtualMonitors, PixelRect placard)
    {
        // Only monitors whose rectangle shares no area with the placard survive, and one that
        // overlaps it partly is dropped whole. If none survive, Span returns null and the window
        // gets no rectangle.
        var others = new List<DisplayTarget>();
        others.AddRange(virtualMonitors.Where(
            t => PixelRect.FromSize(t.X, t.Y, t.Width, t.Height).Overlap(placard) == 0));

        return Span(others);
    }

    /// <summary>
    /// The rectangle spanning every one of the given monitors, or <c>null</c> for none of them.
    ///
    /// The pointer is kept within this rather than within each monitor separately: a pointer that
    /// must stay on one monitor cannot cross between them.
    /// </summary>
    internal static PixelRect? Span(IReadOnlyList<DisplayTarget> monitors)
    {
        PixelRect? span = null;
        foreach (DisplayTarget monitor in monitors)
        {
            var rect = PixelRect.FromSize(monitor.X, monitor.Y, monitor.Width, monitor.Height);
            // The bounding box grows edge by edge. For one monitor whose edges run from 0 to 1920
            // and another from 1920 to 3200, the span runs from 0 to 3200, with the outermost top
            // and bottom of either. Gaps between monitors fall inside the span.
            span = span is { } s
                ? new PixelRect(
                    Math.Min(s.Left, rect.Left), Math.Min(s.Top, rect.Top),
                    Math.Max(s.Right, rect.Right), Math.Max(s.Bottom, rect.Bottom))
                : rect;
        }

        return span;
    }

    /// <summary>
    /// The record is cleared before the window hides, so CanShowRecording answers false from the
    /// moment the step runs. Hiding when nothing is shown still succeeds.
    /// </summary>
    public ValueTask<StepResult> HideAsync(CancellationToken cancellationToken)
        => DedicatedThread.RunStep("hide placard", () =>
        {
            _shown = null;
            _window.Hide();
            return StepResult.Success;
        }, cancellationToken);

    /// <summary>
    /// The window is the only thing disposed here. The delegates and the logger are left to their
    /// callers.
    /// </summary>
    public void Dispose() => _window.Dispose();
}
