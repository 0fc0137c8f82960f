/*
 * Switches the station's display topology through SetDisplayConfig: onto the virtual monitors of
 * a layout alone (each at its size, refresh and place, every other path off), onto the placard's
 * output lit beside them, and back to the physical monitors recorded before the session. Each
 * switch is verified by reading the topology again until it shows what was asked for, or the time
 * runs out; the change says what was tried and what the station shows after it.
 */
using System.ComponentModel;
using System.Diagnostics;
using Windows.Win32;
using Windows.Win32.Devices.Display;
using Windows.Win32.Foundation;
using Galnevia.Host.Platform.Sessions;

namespace Galnevia.Host.Platform.Displays;

/// <summary>The station's display topology, read and switched.</summary>
public sealed class DisplayTopology
{
    private const uint SdcTopologyExtend = 0x00000004;
    private const uint SdcUseSuppliedDisplayConfig = 0x00000020;
    private const uint SdcApply = 0x00000080;
    private const uint SdcSaveToDatabase = 0x00000200;
    private const uint SdcAllowChanges = 0x00000400;
    private const uint PathActive = 0x00000001;
    private const uint ModeIndexInvalid = 0xFFFFFFFF;
    private const uint PixelFormat32Bpp = 4;

    /// <summary>How long a switch is given to show in the topology.</summary>
    public static readonly TimeSpan VerifyTimeout = TimeSpan.FromSeconds(5);

    private static readonly TimeSpan VerifyEvery = TimeSpan.FromMilliseconds(100);

    /// <summary>The physical targets that were on when the session began; empty before RecordPhysical.</summary>
    private IReadOnlyList<DisplayTarget> _physical = [];

    /// <summary>The targets now, the unavailable ones left out.</summary>
    public DisplaySnapshot Read() => DisplayConfig.Query(false);

    /// <summary>
    /// Remembers the physical monitors that are on now, to return to them at the end; false when
    /// none is, and then every connected physical monitor is returned to instead.
    /// </summary>
    public bool RecordPhysical()
    {
        var targets = Read().Targets;
        var on = targets.Where(target => !target.IsVirtual && target.Active).ToArray();
        _physical = on.Length > 0 ? on : targets.Where(target => !target.IsVirtual && target.Connected).ToArray();
        return on.Length > 0;
    }

    /// <summary>Only the virtual monitors of the layout stay on, each at its entry's size, refresh and place.</summary>
    public TopologyChange ApplyVirtualOnly(IReadOnlyList<VirtualOnlyEntry> entries, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entries);
        return Switch("virtual only", entries, timeout, cancellationToken, snapshot =>
            entries.All(entry => snapshot.Targets.Any(target => target.Active
                && target.AdapterLuid == entry.AdapterLuid && target.TargetId == entry.TargetId))
            && snapshot.Targets.Where(target => target.Active).All(target =>
                entries.Any(entry => entry.AdapterLuid == target.AdapterLuid && entry.TargetId == target.TargetId)));
    }

    /// <summary>Lights the placard's output beside what is on, so the person at the PC sees the placard.</summary>
    public TopologyChange ApplyPlacard(long adapterLuid, uint targetId, CancellationToken cancellationToken)
    {
        var active = Read().Targets.Where(target => target.Active).ToList();
        var entries = active.Select(target => new VirtualOnlyEntry(target.AdapterLuid, target.TargetId,
                target.Width, target.Height, (int)Math.Round(target.RefreshHz), target.X, target.Y, target.Primary))
            .Where(entry => entry.AdapterLuid != adapterLuid || entry.TargetId != targetId)
            .ToList();
        var right = entries.Count == 0 ? 0 : entries.Max(entry => entry.X + entry.Width);
        var placard = DisplayConfig.Find(adapterLuid, targetId);
        entries.Add(new VirtualOnlyEntry(adapterLuid, targetId, placard?.Width > 0 ? placard.Width : 1920,
            placard?.Height > 0 ? placard.Height : 1080, 60, right, 0, entries.Count == 0));
        return Switch("placard", entries, default, cancellationToken, snapshot =>
            snapshot.Targets.Any(target => target.Active && target.AdapterLuid == adapterLuid && target.TargetId == targetId));
    }

    /// <summary>Returns to the physical monitors recorded before the session, or extends onto every physical monitor.</summary>
    public TopologyChange ApplyPhysical()
    {
        var recorded = _physical;
        if (recorded.Count == 0)
        {
            var started = Stopwatch.GetTimestamp();
            var result = SetTopology(SdcTopologyExtend | SdcApply);
            return Verify("physical (extend)", started, result == 0 ? string.Empty : $"SetDisplayConfig gave {result}",
                [$"extend: {result}"], default, CancellationToken.None, snapshot => snapshot.Targets.Any(target => !target.IsVirtual && target.Active));
        }

        var entries = recorded.Select(target => new VirtualOnlyEntry(target.AdapterLuid, target.TargetId,
            target.Width, target.Height, (int)Math.Round(target.RefreshHz), target.X, target.Y, target.Primary)).ToList();
        return Switch("physical", entries, default, CancellationToken.None, snapshot =>
            recorded.All(target => snapshot.Targets.Any(now => now.Active && now.AdapterLuid == target.AdapterLuid && now.TargetId == target.TargetId))
            && !snapshot.Targets.Any(target => target.IsVirtual && target.Active));
    }

    /// <summary>
    /// Whether the target is on: active itself, or in the clone group of a source that is active.
    /// </summary>
    public static bool IsOn(IReadOnlyList<DisplayTarget> targets,
        IReadOnlyDictionary<(long, uint), AwarePath> groups, (long Adapter, uint Target) target)
    {
        if (targets.Any(item => item.AdapterLuid == target.Adapter && item.TargetId == target.Target && item.Active))
        {
            return true;
        }

        return groups.TryGetValue(target, out var path) && path.Active
            || groups.TryGetValue(target, out path) && path.CloneGroup != DisplayConfig.CloneGroupNone
               && groups.Any(other => other.Key != target && other.Value.Active && other.Value.CloneGroup == path.CloneGroup
                   && other.Key.Item1 == target.Adapter);
    }

    /// <summary>
    /// Whether the placard's monitor is on and no other physical monitor shows the desktop beside
    /// it: what is on physically is the placard, not the session.
    /// </summary>
    public static bool ShowsPlacard(IReadOnlyList<DisplayTarget> targets,
        IReadOnlyDictionary<(long, uint), AwarePath> groups, (long Adapter, uint Target) placard)
    {
        if (!IsOn(targets, groups, placard))
        {
            return false;
        }

        return !targets.Any(target => !target.IsVirtual
            && (target.AdapterLuid != placard.Adapter || target.TargetId != placard.Target)
            && IsOn(targets, groups, (target.AdapterLuid, target.TargetId)));
    }

    private TopologyChange Switch(string strategy, IReadOnlyList<VirtualOnlyEntry> entries, TimeSpan timeout,
        CancellationToken cancellationToken, Func<DisplaySnapshot, bool> shows)
    {
        var started = Stopwatch.GetTimestamp();
        var attempts = new List<string>();
        int result;
        try
        {
            result = Supplied(entries);
            attempts.Add($"{strategy}: {result}");
            if (result != 0)
            {
                // Windows may refuse the exact modes; it is asked again to find its own.
                result = Supplied(entries, exactModes: false);
                attempts.Add($"{strategy}, modes left to Windows: {result}");
            }
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException or Win32Exception)
        {
            return new TopologyChange(false, strategy, Stopwatch.GetElapsedTime(started), TimeSpan.Zero, error.Message,
                new DisplaySnapshot([], "unknown", 0), attempts, InputDesktop.CurrentName() ?? string.Empty);
        }

        return Verify(strategy, started, result == 0 ? string.Empty : $"SetDisplayConfig gave {result}", attempts,
            timeout, cancellationToken, shows);
    }

    private TopologyChange Verify(string strategy, long started, string problem, IReadOnlyList<string> attempts,
        TimeSpan timeout, CancellationToken cancellationToken, Func<DisplaySnapshot, bool> shows)
    {
        var set = Stopwatch.GetElapsedTime(started);
        var limit = timeout > TimeSpan.Zero ? timeout : VerifyTimeout;
        var snapshot = Read();
        while (!shows(snapshot) && Stopwatch.GetElapsedTime(started) - set < limit && !cancellationToken.IsCancellationRequested)
        {
            Thread.Sleep(VerifyEvery);
            snapshot = Read();
        }

        var verified = shows(snapshot);
        return new TopologyChange(verified, strategy, set, Stopwatch.GetElapsedTime(started) - set,
            verified ? string.Empty : problem.Length > 0 ? problem : "the topology does not show the switch",
            snapshot, attempts, InputDesktop.CurrentName() ?? string.Empty);
    }

    /// <summary>Sets the entries' paths on and every other path off; with exact modes, each source gets its size and place.</summary>
    private static unsafe int Supplied(IReadOnlyList<VirtualOnlyEntry> entries, bool exactModes = true)
    {
        var paths = DisplayConfig.QueryPaths(QUERY_DISPLAY_CONFIG_FLAGS.QDC_ALL_PATHS, out _, out _);
        var chosen = new List<DISPLAYCONFIG_PATH_INFO>();
        var chosenModes = new List<DISPLAYCONFIG_MODE_INFO>();
        var usedSources = new HashSet<(long, uint)>();
        foreach (var entry in entries)
        {
            // The first path to the entry's target whose source is still free on its adapter.
            for (var index = 0; index < paths.Length; index++)
            {
                var path = paths[index];
                var adapter = DisplayConfig.ToLong(path.targetInfo.adapterId);
                if (adapter != entry.AdapterLuid || path.targetInfo.id != entry.TargetId
                    || !usedSources.Add((DisplayConfig.ToLong(path.sourceInfo.adapterId), path.sourceInfo.id)))
                {
                    continue;
                }

                path.flags = PathActive;
                path.targetInfo.Anonymous.modeInfoIdx = ModeIndexInvalid;
                path.targetInfo.refreshRate = new DISPLAYCONFIG_RATIONAL { Numerator = (uint)Math.Max(entry.RefreshHz, 0), Denominator = entry.RefreshHz > 0 ? 1u : 0u };
                path.sourceInfo.Anonymous.modeInfoIdx = ModeIndexInvalid;
                if (exactModes)
                {
                    path.sourceInfo.Anonymous.modeInfoIdx = (uint)chosenModes.Count;
                    var mode = new DISPLAYCONFIG_MODE_INFO
                    {
                        infoType = DISPLAYCONFIG_MODE_INFO_TYPE.DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE,
                        id = path.sourceInfo.id,
                        adapterId = path.sourceInfo.adapterId,
                    };
                    mode.Anonymous.sourceMode = new DISPLAYCONFIG_SOURCE_MODE
                    {
                        width = (uint)entry.Width,
                        height = (uint)entry.Height,
                        pixelFormat = PixelFormat32Bpp,
                        position = new POINTL { x = entry.X, y = entry.Y },
                    };
                    chosenModes.Add(mode);
                }

                chosen.Add(path);
                break;
            }
        }

        if (chosen.Count != entries.Count)
        {
            throw new InvalidOperationException($"{entries.Count - chosen.Count} of the {entries.Count} monitor(s) have no path to switch on");
        }

        var pathArray = chosen.ToArray();
        var modeArray = chosenModes.ToArray();
        fixed (DISPLAYCONFIG_PATH_INFO* pathPointer = pathArray)
        fixed (DISPLAYCONFIG_MODE_INFO* modePointer = modeArray)
        {
            return PInvoke.SetDisplayConfig((uint)pathArray.Length, pathPointer, (uint)modeArray.Length,
                modeArray.Length == 0 ? null : modePointer,
                SdcApply | SdcUseSuppliedDisplayConfig | SdcAllowChanges | SdcSaveToDatabase);
        }
    }

    private static unsafe int SetTopology(uint flags) => PInvoke.SetDisplayConfig(0, null, 0, null, flags);
}
