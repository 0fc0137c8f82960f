/*
 * Enumerates the display paths Windows reports, reduces them to one entry per adapter and target,
 * and fills each entry with names, desktop placement and refresh rate taken from the matching mode
 * entries. Every public query starts over from a fresh path query, so nothing is kept between
 * calls except the constant tables. Scale reads and writes first map a target to the source of its
 * active path. They then exchange packets whose values are step offsets from the recommended
 * scale, turned into percent through the step table. Clone groups come from a separate
 * virtual-mode-aware query keyed the same way as the snapshot targets.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Devices.Display;

namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// Reads the display topology through QueryDisplayConfig and names each target with
/// DisplayConfigGetDeviceInfo; the active path gives its source mode.
/// </summary>
public static partial class DisplayConfig
{
    /// <summary>
    /// The output technologies Windows reports for indirect display drivers.
    /// </summary>
    private const uint OutputTechnologyIndirectWired = 16, OutputTechnologyIndirectVirtual = 17;
    /// <summary>
    /// PathActive is the flag bit marking a path in use. ModeIndexInvalid is the all-ones index a
    /// path carries when it has no mode entry, and it is checked before the mode array is indexed.
    /// </summary>
    private const uint PathActive = 0x00000001, ModeIndexInvalid = 0xFFFFFFFF;
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>
    /// Monitor models a virtual *monitor* uses, matched against the device string
    /// <c>...&lt;manufacturer&gt;&lt;model&gt;#&lt;instance&gt;#&lt;guid&gt;</c>.
    /// </summary>
    private static readonly string[] s_virtualMonitorIds = ["SMKD1CE"];

    /// <summary>
    /// The undocumented device info types behind the Scale control.
    /// </summary>
    private const int DeviceInfoGetDpiScale = -3, DeviceInfoSetDpiScale = -4;
    /// <summary>
    /// Reported when no active path drives the requested target, so callers see the same exception
    /// type as for API failures.
    /// </summary>
    private const int ErrorNotFound = 1168;

    /// <summary>
    /// Clone group value meaning none; it equals ushort.MaxValue.
    /// </summary>
    public const ushort CloneGroupNone = 65535;

    // The scale steps Windows offers, addressed relative to the recommended one.
    private static readonly int[] s_scaleSteps =
    [
        100, 125, 150, 175, 200, 225, 250, 300, 350, 400, 450, 500,
    ];

    /// <summary>
    /// Lists every display target once, with its names, source mode and refresh rate,
    /// along with the current topology.
    /// </summary>
    /// <param name="includeUnavailable">also report targets whose display is disabled or missing</param>
    public static DisplaySnapshot Query(bool includeUnavailable = false)
    {
        // All paths, active or not, are requested so that disabled and disconnected targets are
        // seen too. The mode array is shared by every path and is indexed through each path's mode
        // index.
        var paths = QueryPaths(QUERY_DISPLAY_CONFIG_FLAGS.QDC_ALL_PATHS, out var modes, out _);

        // Two paths can share one target, and the active one must win.
        var unique = new Dictionary<(long Luid, uint TargetId), DISPLAYCONFIG_PATH_INFO>();
        // Keys are recorded in first-seen order, so targets come out in the order Windows returned
        // them, even when a later active path replaces the stored one.
        var first  = new List<(long Luid, uint TargetId)>();
        foreach (var add in paths)
        {
            var key      = (ToLong(add.targetInfo.adapterId), add.targetInfo.id);
            var isActive = (add.flags & PathActive) != 0;
            // A later path replaces the stored one only when it is active. Among several paths for
            // one target, the last active one is kept, or the first one if none is active.
            if (!unique.ContainsKey(key))
            {
                unique[key] = add;
                first.Add(key);
            }
            else if (isActive) unique[key] = add;
        }

        var adapterPaths = new Dictionary<long, string>();
        var targets = new List<DisplayTarget>();
        foreach (var key in first)
        {
            var path     = unique[key];
            var isActive = (path.flags & PathActive) != 0;
            var attached = (bool)path.targetInfo.targetAvailable;
            TargetNames(path.targetInfo.adapterId, path.targetInfo.id,
                        out var friendly, out var monitorPath, out var technology);

            // A target is dropped unless it is active, reports a display attached or has a monitor
            // device path. With includeUnavailable set, every target is kept.
            if (!isActive && !attached && monitorPath.Length == 0 && !includeUnavailable)
                continue;

            var adapter = key.Luid;
            // Adapter names are cached per LUID, so each adapter is named once however many
            // targets it has.
            if (!adapterPaths.TryGetValue(adapter, out var adapterPath))
            {
                adapterPath = AdapterPath(path.targetInfo.adapterId);
                adapterPaths[adapter] = adapterPath;
            }

            var outputTechnology = (uint)path.targetInfo.outputTechnology;
            var gdiName = "";
            var width = 0; var height = 0; var posX = 0; var posY = 0;
            uint freqN = 0, freqD = 0;
            // Inactive targets keep an empty GDI name and zero size, position and refresh rate.
            if (isActive)
            {
                gdiName = SourceName(path.sourceInfo.adapterId, path.sourceInfo.id);

                var srcIdx = path.sourceInfo.Anonymous.modeInfoIdx;
                // A path may point at no mode or at the wrong kind of mode, so the index is
                // checked against the invalid marker, the array bounds and the mode type.
                if (srcIdx != ModeIndexInvalid && srcIdx < modes.Length &&
                    modes[srcIdx].infoType == DISPLAYCONFIG_MODE_INFO_TYPE.DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE)
                {
                    var src = modes[srcIdx].Anonymous.sourceMode;
                    width = (int)src.width; height = (int)src.height;
                    posX = src.position.x; posY = src.position.y;
                }

                // The target mode's signal rate is preferred; without one, the path's own rate.
                var tgtIdx = path.targetInfo.Anonymous.modeInfoIdx;
                if (tgtIdx != ModeIndexInvalid && tgtIdx < modes.Length &&
                    modes[tgtIdx].infoType == DISPLAYCONFIG_MODE_INFO_TYPE.DISPLAYCONFIG_MODE_INFO_TYPE_TARGET)
                {
                    // The rate stays a numerator and denominator, unreduced; for example
                    // 60000/1001 stands for about 59.94 Hz.
                    var signal = modes[tgtIdx].Anonymous.targetMode.targetVideoSignalInfo;
                    freqN = signal.vSyncFreq.Numerator;
                    freqD = signal.vSyncFreq.Denominator;
                }
                else
                { freqN = path.targetInfo.refreshRate.Numerator; freqD = path.targetInfo.refreshRate.Denominator; }
            }

            // IsVirtual gets the output technology from the path, not the technology returned by
            // the name query, which is passed along separately.
            targets.Add(new DisplayTarget(
                adapter, path.targetInfo.id, path.sourceInfo.id,
                isActive, attached, IsVirtual(outputTechnology, adapterPath, monitorPath), outputTechnology,
                technology, gdiName, monitorPath, friendly, adapterPath,
                width, height, freqN, freqD, posX, posY, (uint)path.targetInfo.rotation));
        }

        var topology = "unknown";
        try
        {
            // This second query of the current database is made only for its topology id, and its
            // paths and modes are discarded. A failure here leaves the snapshot intact and puts
            // the error code into the topology text.
            QueryPaths(QUERY_DISPLAY_CONFIG_FLAGS.QDC_DATABASE_CURRENT, out var unusedModes, out var id);
            topology = id switch
            {
                DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_INTERNAL => "internal",
                DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_CLONE    => "clone",
                DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_EXTEND   => "extend",
                DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_EXTERNAL => "external",
                _ => $"0x{(uint)id:X}",
            };
        }
        catch (Win32Exception e) { topology = $"unknown (error {e.NativeErrorCode})"; }

        // The path count is taken before duplicates are merged, so it can exceed the number of
        // targets.
        return new DisplaySnapshot(targets, topology, paths.Length);
    }

    /// <summary>
    /// The scale of one target: what it is now, what Windows recommends and the
    /// largest step allowed. Windows reports each relative to its recommendation.
    /// </summary>
    public static unsafe DisplayScaleInfo GetScale(long adapterLuid, uint targetId)
    {
        // Throws when the target has no active path.
        var (adapter, source) = SourceOf(adapterLuid, targetId);

        var packet = new DpiScaleGet();
        packet.header.type      = (DISPLAYCONFIG_DEVICE_INFO_TYPE)DeviceInfoGetDpiScale;
        packet.header.size      = (uint)sizeof(DpiScaleGet);
        packet.header.adapterId = adapter;
        packet.header.id        = source;

        var rc = PInvoke.DisplayConfigGetDeviceInfo(&packet.header);
        if (rc != (int)WIN32_ERROR.ERROR_SUCCESS)
            throw new Win32Exception(rc, $"DisplayConfigGetDeviceInfo(scale) failed: {new Win32Exception(rc).Message} (error {rc})");

        // Windows reports the lowest step as a negative offset from the recommendation, and the
        // lowest step is 100 %, so negating it gives the recommended index. For example,
        // minScaleRel −2, curScaleRel 1 and maxScaleRel 4 give indexes 2, 3 and 6, which are 150,
        // 175 and 250 %. Clamping keeps any out-of-range report inside the table.
        int rec = Math.Clamp(-packet.minScaleRel, 0, s_scaleSteps.Length - 1);
        int cur = Math.Clamp(rec + packet.curScaleRel, 0, s_scaleSteps.Length - 1);
        int max = Math.Clamp(rec + packet.maxScaleRel, 0, s_scaleSteps.Length - 1);
        return new DisplayScaleInfo(s_scaleSteps[cur], s_scaleSteps[rec], s_scaleSteps[max]);
    }

    /// <summary>
    /// Sets the scale as an offset from the recommended step, which is how Windows
    /// addresses it. Clamped to the largest step allowed.
    /// </summary>
    public static unsafe int SetScale(long adapterLuid, uint targetId, int percent, DisplayScaleInfo known)
    {
        ArgumentNullException.ThrowIfNull(known);
        var (adapter, source) = SourceOf(adapterLuid, targetId);

        // Both the request and the maximum are snapped to table steps before the smaller one is
        // taken. For example, percent 180 with Maximum 200 and Recommended 150 gives want 175 and
        // scaleRel 3 − 2 = 1.
        int want = Math.Min(NearestStep(percent), NearestStep(known.Maximum));
        var packet = new DpiScaleSet();
        packet.header.type      = (DISPLAYCONFIG_DEVICE_INFO_TYPE)DeviceInfoSetDpiScale;
        packet.header.size      = (uint)sizeof(DpiScaleSet);
        packet.header.adapterId = adapter;
        packet.header.id        = source;
        // The recommendation in known sets the zero point of the offset, so known has to describe
        // this same target, as GetScale returns it.
        packet.scaleRel         = Array.IndexOf(s_scaleSteps, want) -
                                  Array.IndexOf(s_scaleSteps, NearestStep(known.Recommended));

        var rc = PInvoke.DisplayConfigSetDeviceInfo(&packet.header);
        if (rc != (int)WIN32_ERROR.ERROR_SUCCESS)
            throw new Win32Exception(rc, $"DisplayConfigSetDeviceInfo(scale {want} %) failed: {new Win32Exception(rc).Message} (error {rc})");
        // Returns the percent actually requested, which can differ from the argument after
        // snapping and clamping.
        return want;
    }

    /// <summary>
    /// Returns the table step closest to percent. On a tie the strict comparison keeps the earlier
    /// step, so 275 gives 250. Values below 100 give 100, and values above 500 give 500.
    /// </summary>
    public static int NearestStep(int percent)
    {
        int best = s_scaleSteps[0];
        foreach (var step in s_scaleSteps)
            if (Math.Abs(step - percent) < Math.Abs(best - percent)) best = step;
        return best;
    }

    /// <summary>
    /// Scale belongs to a source, not a target: the packet addresses the source id of
    /// the target's active path.
    /// </summary>
    private static (LUID Adapter, uint Source) SourceOf(long adapterLuid, uint targetId)
    {
        // Only active paths are queried, and the active flag is checked again. The target is
        // matched on adapter LUID and target id, and the source's own adapter and id are returned.
        foreach (var found in QueryPaths(QUERY_DISPLAY_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS, out _, out _))
        {
            if ((found.flags & PathActive) != 0 &&
                ToLong(found.targetInfo.adapterId) == adapterLuid &&
                found.targetInfo.id == targetId)
                return (found.sourceInfo.adapterId, found.sourceInfo.id);
        }
        throw new Win32Exception(ErrorNotFound, $"no active path drives target {targetId} of adapter {FormatLuid(adapterLuid)}");
    }

    /// <summary>
    /// Finds one target in a fresh snapshot.
    /// </summary>
    public static DisplayTarget? Find(long adapterLuid, uint targetId)
    {
        // Query runs with its default, so targets it leaves out as unavailable are not found here
        // either. Each call repeats the full enumeration.
        foreach (var candidate in Query().Targets)
            if (candidate.AdapterLuid == adapterLuid && candidate.TargetId == targetId) return candidate;
        return null;
    }

    /// <summary>
    /// True for indirect display outputs, for adapters whose device path begins with the ROOT#
    /// prefix of root-enumerated devices, and for a listed virtual monitor model. An empty monitor
    /// path never matches.
    /// </summary>
    public static bool IsVirtual(uint outputTechnology, string adapterDevicePath, string monitorDevicePath = "")
        => outputTechnology is OutputTechnologyIndirectWired or OutputTechnologyIndirectVirtual
        || adapterDevicePath.StartsWith(@"\\?\ROOT#", StringComparison.OrdinalIgnoreCase)
        || IsVirtualMonitor(monitorDevicePath);

    public static bool IsVirtualMonitor(string monitorDevicePath)
    {
        foreach (var model in s_virtualMonitorIds)
            if (monitorDevicePath.Contains('#' + model + '#', StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Which clone group each (adapter, target) is showing.
    /// </summary>
    public static Dictionary<(long Luid, uint TargetId), AwarePath> QueryCloneGroups()
    {
        // Virtual-mode awareness makes the source info union carry a clone group id and a source
        // mode index instead of a single mode index, so those fields are read through the nested
        // union.
        var flags = QUERY_DISPLAY_CONFIG_FLAGS.QDC_ALL_PATHS | QUERY_DISPLAY_CONFIG_FLAGS.QDC_VIRTUAL_MODE_AWARE;
        var paths = QueryPaths(flags, out var modes, out _);

        var groups = new Dictionary<(long, uint), AwarePath>();
        foreach (var path in paths)
        {
            var key      = (ToLong(path.targetInfo.adapterId), path.targetInfo.id);
            var isActive = (path.flags & PathActive) != 0;

            // The first path per key is kept and is replaced only when an active path follows an
            // inactive one. Here the first active path wins, unlike Query, where the last active
            // path wins.
            if (!groups.TryGetValue(key, out var current) || (isActive && !current.Active))
            {
                var entry = new AwarePath(isActive, path.sourceInfo.Anonymous.Anonymous.cloneGroupId);

                // An active path's source mode gives its place on the desktop.
                if (isActive)
                {
                    var modeIndex = path.sourceInfo.Anonymous.Anonymous.sourceModeInfoIdx;
                    // Only the bounds and type checks guard this index. An index that fails them
                    // leaves the entry without a place, so HasPlace is false.
                    if (modeIndex < modes.Length &&
                        modes[modeIndex].infoType == DISPLAYCONFIG_MODE_INFO_TYPE.DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE)
                    {
                        var source = modes[modeIndex].Anonymous.sourceMode;
                        entry = entry with { X = source.position.x, Y = source.position.y,
                                             Width = (int)source.width, Height = (int)source.height };
                    }
                }

                groups[key] = entry;
            }
        }
        return groups;
    }

    #region Naming

    /// <summary>
    /// LowPart is unsigned, so OR-ing it in does not sign-extend into the high half. For example,
    /// HighPart 1 and LowPart 0xABCD give 0x1_0000ABCD, which FormatLuid prints as 1:0000ABCD.
    /// </summary>
    internal static long ToLong(LUID luid) => ((long)luid.HighPart << 32) | luid.LowPart;

    /// <summary>
    /// A LUID as high part, colon, low part.
    /// </summary>
    public static string FormatLuid(long luid) => $"{(int)(luid >> 32):X}:{(uint)luid:X8}";

    private static unsafe void TargetNames(LUID adapter, uint target,
        out string friendly, out string devicePath, out uint technology)
    {
        var info = new DISPLAYCONFIG_TARGET_DEVICE_NAME();
        info.header.type      = DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;
        info.header.size      = (uint)sizeof(DISPLAYCONFIG_TARGET_DEVICE_NAME);
        info.header.adapterId = adapter;
        info.header.id        = target;
        // On failure every output is empty or zero instead of an exception, so one unnamed target
        // does not abort the snapshot. Query then treats that target as having no monitor path.
        if ((int)PInvoke.DisplayConfigGetDeviceInfo(&info.header) != 0)
        { friendly = devicePath = ""; technology = 0; return; }

        // The fixed name buffers are null-terminated, so each string stops at the first zero
        // character.
        friendly   = new string((char*)&info.monitorFriendlyDeviceName);
        devicePath = new string((char*)&info.monitorDevicePath);
        technology = (uint)info.outputTechnology;
    }

    /// <summary>
    /// Returns the source's GDI device name, or an empty string when the call fails.
    /// </summary>
    private static unsafe string SourceName(LUID adapter, uint source)
    {
        var info = new DISPLAYCONFIG_SOURCE_DEVICE_NAME();
        info.header.type      = DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME;
        info.header.size      = (uint)sizeof(DISPLAYCONFIG_SOURCE_DEVICE_NAME);
        info.header.adapterId = adapter;
        info.header.id        = source;
        return (int)PInvoke.DisplayConfigGetDeviceInfo(&info.header) == 0
            ? new string((char*)&info.viewGdiDeviceName) : "";
    }

    /// <summary>
    /// Returns the adapter's device path, or an empty string on failure. An empty path never passes
    /// the ROOT# test in IsVirtual.
    /// </summary>
    private static unsafe string AdapterPath(LUID adapter)
    {
        var info = new DISPLAYCONFIG_ADAPTER_NAME();
        info.header.type      = DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_ADAPTER_NAME;
        info.header.size      = (uint)sizeof(DISPLAYCONFIG_ADAPTER_NAME);
        info.header.adapterId = adapter;
        return (int)PInvoke.DisplayConfigGetDeviceInfo(&info.header) == 0
            ? new string((char*)&info.adapterDevicePath) : "";
    }
    #endregion

    /// <summary>
    /// The DPI scale packets: the common device info header followed by steps
    /// relative to the recommended one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DpiScaleGet
    {
        /// <summary>
        /// The fields follow the header in sequential layout, where the native call reads them.
        /// header.size is set from the size of the whole struct, so adding a field changes the size
        /// of the packet that is sent.
        /// </summary>
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public int minScaleRel, curScaleRel, maxScaleRel;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DpiScaleSet
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public int scaleRel;
    }
}
