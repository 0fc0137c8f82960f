/*
 * Creates, replaces and removes virtual monitors by sending device-control requests to the SudoVDA
 * driver's device, which is found through its interface class and opened on demand. ApplyLayout
 * and RemoveAll change the monitor set under one lock, then poll the Windows display configuration
 * until targets appear or disappear, because the driver acts asynchronously. A background
 * keepalive thread pings the driver's watchdog, collects ping statistics for GetDiagnostics, and
 * closes the handle after repeated device-gone errors. The handle is then opened again at the next
 * call. RemoveAll can also pause the pings so that the watchdog removes monitors this controller
 * did not create.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Devices.DeviceAndDriverInstallation;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;

namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// Builds and removes monitors with the SudoVDA virtual display driver: one device hosts
/// several monitors, each addressed by a GUID the caller chooses.
///
/// <para>The device handle is held until the controller is released, and a keepalive
/// thread pings the driver's watchdog while it is open.</para>
/// </summary>
public sealed class SudoVdaController : IVirtualDisplayController
{
    /// <summary>
    /// Device interface class that FindInterface passes to the configuration manager to locate the
    /// driver's device path.
    /// </summary>
    private static readonly Guid s_interfaceGuid = new("e5bcc234-1e0c-418a-a0d4-ef8b7501414d");

    // The driver's requests are METHOD_BUFFERED device controls under FILE_DEVICE_UNKNOWN.
    private const uint IoctlAdd           = 0x222000; // SUDOVDA_IOCTL_ADD
    private const uint IoctlRemove        = 0x222004; // SUDOVDA_IOCTL_REMOVE
    private const uint IoctlSetRenderAdapter = 0x222008; // SUDOVDA_IOCTL_SET_RENDER_ADAPTER
    /// <summary>
    /// Returns two uints: the watchdog timeout in seconds, then a keepalive interval in
    /// milliseconds.
    /// </summary>
    private const uint IoctlGetWatchdog   = 0x22200C;
    /// <summary>
    /// Takes no buffers. Each successful call restarts the driver's watchdog countdown.
    /// </summary>
    private const uint IoctlPing          = 0x222220;
    private const uint IoctlGetProtocolVersion = 0x2223FC;

    private const uint GenericReadWrite = 0xC0000000;

    /// <summary>
    /// The error code Remove treats as "already gone". TrySetRenderAdapter also reports it when no
    /// device can be opened.
    /// </summary>
    private const int ErrorNotFound = 1168;

    /// <summary>
    /// Ids are limited to 0..15. The id also becomes the last byte of the monitor's GUID.
    /// </summary>
    public const int MaxMonitorId = 15;

    /// <summary>
    /// Guards _monitors, _device, _devicePath, _problem and _disposed. The keepalive thread only
    /// ever tries this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by the caller's id. Holds only monitors this controller added, so ForeignTargets can
    /// tell them apart from other targets.
    /// </summary>
    private readonly Dictionary<int, VirtualMonitor> _monitors = new();
    /// <summary>
    /// Bounds both WaitArrived and WaitGone. The default is 5 s.
    /// </summary>
    private readonly TimeSpan _arrivalTimeout;

    /// <summary>
    /// A default value means closed. Close resets it, and TryOpen sets it.
    /// </summary>
    private HANDLE _device;
    private Thread? _keepalive;
    private readonly ManualResetEventSlim _stop = new();
    private string _devicePath = "";
    /// <summary>
    /// The last open or remove failure. It is cleared on every successful open and reported by
    /// GetDiagnostics only while the driver is unavailable.
    /// </summary>
    private string? _problem;
    /// <summary>
    /// Written by the keepalive thread with Interlocked and read by GetDiagnostics.
    /// _longestGapTicks is measured in Stopwatch ticks.
    /// </summary>
    private long _pings;
    private long _pingFailures;
    private int _lastPingError;
    private long _longestGapTicks;
    private bool _disposed;

    /// <summary>
    /// Set while <see cref="RemoveAll"/> waits for leftover monitors to go; the keepalive
    /// stops pinging meanwhile so the driver's watchdog can remove them.
    /// </summary>
    private bool _silent;

    /// <summary>
    /// Highest id tried when leftover monitors are removed by GUID.
    /// </summary>
    public const int MaxLeftoverMonitorId = 15;

    /// <summary>
    /// A missing driver does not throw here: TryOpen records the reason in _problem, and later
    /// calls try to open the device again.
    /// </summary>
    public SudoVdaController(TimeSpan? arrivalTimeout = null)
    {
        _arrivalTimeout = arrivalTimeout ?? TimeSpan.FromSeconds(5);
        TryOpen();
    }

    public string DriverName => "SudoVDA";

    public bool IsAvailable
    {
        // Checking availability also tries to reopen a closed device, so it can start the
        // keepalive thread.
        get { lock (_gate) return !_disposed && (IsOpen || TryOpen()); }
    }

    public IReadOnlyList<VirtualMonitor> Monitors
    {
        // Returns a snapshot sorted by id, so callers never see the dictionary change.
        get { lock (_gate) return _monitors.Values.OrderBy(m => m.Id).ToArray(); }
    }

    private bool IsOpen => _device != default;

    /// <summary>
    /// Tells the driver which GPU adapter renders its monitors. One call per device,
    /// before monitors are added.
    /// </summary>
    public unsafe bool TrySetRenderAdapter(long adapterLuid, out int error)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!IsOpen && !TryOpen()) { error = ErrorNotFound; return false; }
            // Sends the LUID as its raw 8 bytes. The driver returns no output.
            return Ioctl(IoctlSetRenderAdapter, &adapterLuid, 8, null, 0, out error);
        }
    }

    /// <summary>
    /// Brings the driver's monitor set to exactly <paramref name="layout"/>: monitors it
    /// has that are not wanted are removed, wanted ones it does not have are added.
    /// Monitors that already exist with the wanted resolution are left alone.
    /// </summary>
    public IReadOnlyList<VirtualMonitor> ApplyLayout(IReadOnlyList<VirtualMonitorRequest> layout)
    {
        // Validation finishes before the lock is taken, so a bad layout changes nothing.
        ArgumentNullException.ThrowIfNull(layout);
        var ids = new HashSet<int>();
        foreach (var request in layout)
        {
            // HashSet.Add returns false for a repeated id, which catches duplicates in the same
            // test as the range check.
            if (request.Id is < 0 or > MaxMonitorId || !ids.Add(request.Id))
            {
                throw new ArgumentException($"monitor ids must be unique and within 0..{MaxMonitorId}", nameof(layout));
            }

            if (request.Width <= 0 || request.Height <= 0 || request.RefreshHz <= 0)
            {
                throw new ArgumentException($"monitor {request.Id}: width, height and refresh rate must be positive", nameof(layout));
            }
        }

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!IsOpen && !TryOpen())
            {
                throw new VirtualDisplayException($"SudoVDA is not available: {_problem}", 0);
            }

            var removed = new List<VirtualMonitor>();
            // The loop copies the values first because matching entries are removed from _monitors
            // inside it.
            foreach (var existing in _monitors.Values.ToArray())
            {
                // The nullable cast makes a missing id yield null rather than a zeroed request.
                var wanted = layout.Where(r => r.Id == existing.Id).Select(r => (VirtualMonitorRequest?)r).FirstOrDefault();
                if (wanted is { } w && w.Width == existing.Width && w.Height == existing.Height && w.RefreshHz == existing.RefreshHz)
                {
                    continue;
                }

                // A changed mode means a different GUID, so the monitor is removed and added again
                // instead of being reconfigured.
                Remove(existing);
                _monitors.Remove(existing.Id);
                removed.Add(existing);
            }

            // Waits until the old targets have left the display configuration before anything is
            // added for the same ids.
            WaitGone(removed);

            var created = new List<int>();
            foreach (var request in layout)
            {
                if (!_monitors.ContainsKey(request.Id))
                {
                    // If Add throws, the exception leaves the method. Monitors added earlier in
                    // this loop stay recorded, with an empty device path.
                    var (adapterLuid, targetId) = Add(request);
                    _monitors[request.Id] = new VirtualMonitor(request.Id, request.Width, request.Height,
                        request.RefreshHz, adapterLuid, targetId, "", true);
                    created.Add(request.Id);
                }
            }

            WaitArrived(created);

            // The result follows the layout order. Created is true only for ids added by this
            // call.
            return layout.Select(r => _monitors[r.Id] with { Created = created.Contains(r.Id) }).ToArray();
        }
    }

    /// <summary>
    /// Returns how many targets on this driver's device are still present afterwards. It returns 0
    /// without touching the driver when the device cannot be opened.
    /// </summary>
    public int RemoveAll()
    {
        lock (_gate)
        {
            if (_disposed || (!IsOpen && !TryOpen()))
            {
                _monitors.Clear();
                return 0;
            }

            var removing = _monitors.Values.ToArray();
            // Clearing first means ForeignTargets counts every remaining target of this device,
            // including this controller's own monitors that have not gone yet.
            _monitors.Clear();
            foreach (var monitor in removing)
            {
                Remove(monitor);
            }

            WaitGone(removing);

            // Targets on this driver that this controller did not create are first removed
            // by every GUID they could have been created with at their mode.
            if (ForeignTargets().Count == 0)
            {
                return 0;
            }

            RemoveForeignByName();
            if (ForeignTargets().Count == 0)
            {
                return 0;
            }

            // What is still left is given to the driver's watchdog: the keepalive stops
            // pinging for one timeout so the driver removes it.
            Volatile.Write(ref _silent, true);
            try
            {
                var waited = Stopwatch.StartNew();
                // The deadline is one watchdog timeout plus 2 s. With a 3 s timeout, the loop
                // polls every 50 ms for up to 5 s.
                var deadline = TimeSpan.FromSeconds(WatchdogTimeoutSeconds() + 2);
                int remaining;
                while ((remaining = ForeignTargets().Count) > 0 && waited.Elapsed < deadline)
                {
                    Thread.Sleep(50);
                }

                return remaining;
            }
            finally
            {
                // Runs even if the polling throws, so the keepalive never stays paused.
                Volatile.Write(ref _silent, false);
            }
        }
    }

    /// <summary>
    /// Removes active leftover targets by every GUID <see cref="LeftoverGuids"/> gives for
    /// their mode, then waits up to a second for them to go.
    /// </summary>
    private unsafe void RemoveForeignByName()
    {
        // Only active targets with a size are tried, because the GUID depends on the mode, and an
        // inactive target reports none.
        foreach (var target in ForeignTargets().Where(t => t.Active && t.Width > 0 && t.Height > 0))
        {
            // For 59.94 Hz the rates are 60 and 59, so 32 GUIDs are sent. Failures are ignored
            // because most guesses are wrong.
            foreach (var guid in LeftoverGuids(target.Width, target.Height, target.RefreshHz))
            {
                var g = guid;
                Ioctl(IoctlRemove, &g, (uint)sizeof(Guid), null, 0, out _);
            }
        }

        var waited = Stopwatch.StartNew();
        while (ForeignTargets().Count > 0 && waited.Elapsed < TimeSpan.FromSeconds(1))
        {
            Thread.Sleep(20);
        }
    }

    public unsafe VirtualDisplayDiagnostics GetDiagnostics()
    {
        lock (_gate)
        {
            // Reading diagnostics may open the device as a side effect.
            var available = !_disposed && (IsOpen || TryOpen());
            string version = "";
            int watchdogSeconds = -1;
            int keepaliveMs = -1;
            if (available)
            {
                // Fields stay -1 when the watchdog request fails.
                uint* buffer = stackalloc uint[2];
                if (Ioctl(IoctlGetWatchdog, null, 0, buffer, 8, out _))
                {
                    watchdogSeconds = (int)buffer[0];
                    keepaliveMs = (int)buffer[1];
                }

                byte* v = stackalloc byte[4];
                if (Ioctl(IoctlGetProtocolVersion, null, 0, v, 4, out _))
                {
                    // For example, bytes 1, 2, 3, 1 give "1.2.3 (test build)".
                    version = $"{v[0]}.{v[1]}.{v[2]}{(v[3] != 0 ? " (test build)" : "")}";
                }
            }

            return new VirtualDisplayDiagnostics(
                DriverName,
                available,
                _devicePath,
                version,
                watchdogSeconds,
                keepaliveMs,
                Interlocked.Read(ref _pings),
                Interlocked.Read(ref _pingFailures),
                _lastPingError,
                Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _longestGapTicks)).TotalMilliseconds,
                _monitors.Count,
                available ? null : _problem);
        }
    }

    /// <summary>
    /// Removes the monitors this controller created when <see cref="RemoveOnDispose"/> is
    /// set, stops the keepalive and closes the device.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Monitors are only removed when the handle is still open, because Remove needs it.
            if (RemoveOnDispose && IsOpen && _monitors.Count > 0)
            {
                var removing = _monitors.Values.ToArray();
                foreach (var monitor in removing)
                {
                    Remove(monitor);
                }

                _monitors.Clear();
                WaitGone(removing);
            }

            // Set under the lock, so no call that starts after this point can reopen the device or
            // add monitors.
            _disposed = true;
        }

        _stop.Set();
        // Joined outside the lock, because the keepalive's DropDeadDevice tries to take it.
        _keepalive?.Join();

        lock (_gate)
        {
            // Closed only after the keepalive has stopped, so no ping can reach a closed handle.
            Close();
        }

        _stop.Dispose();
    }

    /// <summary>
    /// The GUID a monitor is created and removed with: an FNV-1a hash of id, width, height
    /// and refresh rate, followed by the mode and the id, so each mode of each id has its
    /// own GUID.
    /// </summary>
    public static Guid MonitorGuid(int id, int width, int height, int refreshHz)
    {
        // FNV-1a 32-bit offset basis. The loop feeds each field's four bytes, low byte first, then
        // multiplies by the FNV prime.
        uint hash = 2166136261u;
        Span<int> fields = [id, width, height, refreshHz];
        foreach (var field in fields)
        {
            for (int shift = 0; shift < 32; shift += 8)
            {
                hash = (hash ^ (byte)(field >> shift)) * 16777619u;
            }
        }

        // For id 2 at 1920×1080@60, the GUID is the hash, then 1920, 1080, the bytes 'F' and 'V',
        // 0 and 60, three zeros, and 2. Width, height and rate are truncated to 16 bits.
        return new Guid(hash, (ushort)width, (ushort)height, (byte)'F', (byte)'V',
            (byte)(refreshHz >> 8), (byte)refreshHz, 0, 0, 0, (byte)id);
    }

    /// <summary>
    /// GUIDs a monitor of <paramref name="width"/>×<paramref name="height"/> could have been
    /// created with, for ids 0..<see cref="MaxLeftoverMonitorId"/> and the rounded, ceiling
    /// and floor integral rates of <paramref name="refreshHz"/>.
    /// </summary>
    public static IReadOnlyList<Guid> LeftoverGuids(int width, int height, double refreshHz)
    {
        var rates = new List<int>();
        // Rates that are zero or below, or repeated, are skipped. 60.0 gives one rate, and 59.5
        // gives 60 and 59.
        foreach (var candidate in new[] { (int)Math.Round(refreshHz), (int)Math.Ceiling(refreshHz), (int)Math.Floor(refreshHz) })
        {
            if (candidate > 0 && !rates.Contains(candidate))
            {
                rates.Add(candidate);
            }
        }

        var guids = new List<Guid>();
        foreach (int rate in rates)
        {
            // The driver keeps no id, so every possible id is tried for each rate.
            for (int id = 0; id <= MaxLeftoverMonitorId; id++)
            {
                guids.Add(MonitorGuid(id, width, height, rate));
            }
        }

        return guids;
    }

    /// <summary>
    /// Whether a failed request's error means the device is gone.
    /// </summary>
    public static bool IsDeviceGone(int error) => error switch
    {
        (int)WIN32_ERROR.ERROR_INVALID_HANDLE or
            (int)WIN32_ERROR.ERROR_NOT_READY or
            (int)WIN32_ERROR.ERROR_GEN_FAILURE or
            (int)WIN32_ERROR.ERROR_DEV_NOT_EXIST or
            (int)WIN32_ERROR.ERROR_NO_SUCH_DEVICE or
            (int)WIN32_ERROR.ERROR_DEVICE_NOT_CONNECTED => true,
        _ => false,
    };

    /// <remarks>
    /// Closes a handle the driver stopped answering on. The lock is only tried: when another
    /// call holds it, the keepalive's next failed ping tries again.
    /// </remarks>
    private void DropDeadDevice(HANDLE device, int error)
    {
        // The keepalive must never block behind a long ApplyLayout or RemoveAll. If the lock is
        // busy, it gives up, and a later failed ping tries again.
        if (!Monitor.TryEnter(_gate))
        {
            return;
        }

        string? notice = null;
        try
        {
            // Skips the close if the handle was already replaced by a reopen since the failing
            // ping, or if the controller is disposed.
            if (_disposed || _device != device)
            {
                return;
            }

            int lost = _monitors.Count;
            Close();
            _monitors.Clear();
            _problem = $"the driver's device stopped answering (error {error})";
            notice = $"The virtual display device stopped answering (error {error}); its handle was closed, {lost} monitor(s) were lost. It is opened again at the next use.";
        }
        finally
        {
            Monitor.Exit(_gate);
        }

        // Invoked outside the lock, so a handler can call back into the controller. It is reached
        // only after the handle was closed, so notice is set.
        DeviceLost?.Invoke(notice);
    }

    /// <summary>
    /// Called with a notice when the device stopped answering and its handle was closed.
    /// </summary>
    public Action<string>? DeviceLost { get; set; }

    /// <summary>
    /// Whether <see cref="Dispose"/> removes the monitors this controller created.
    /// </summary>
    public bool RemoveOnDispose { get; set; } = true;

    private bool TryOpen()
    {
        var path = FindInterface(out var problem);
        if (path is null)
        {
            _problem = problem;
            return false;
        }

        unsafe
        {
            fixed (char* name = path)
            {
                // Read and write sharing lets another process hold the same device open.
                var handle = PInvoke.CreateFile(
                    new PCWSTR(name), GenericReadWrite,
                    FILE_SHARE_MODE.FILE_SHARE_READ | FILE_SHARE_MODE.FILE_SHARE_WRITE,
                    null, FILE_CREATION_DISPOSITION.OPEN_EXISTING,
                    FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_NORMAL,
                    HANDLE.Null);
                // CreateFile reports failure with INVALID_HANDLE_VALUE (-1), not a null handle.
                if (handle.Value == new IntPtr(-1))
                {
                    int error = Marshal.GetLastPInvokeError();
                    _problem = $"cannot open {path}: {new Win32Exception(error).Message} (error {error})";
                    return false;
                }

                _device = handle;
            }
        }

        _devicePath = path;
        _problem = null;

        // One thread serves the controller's whole life. Across closes and reopens it idles,
        // because it skips pings while _device is default.
        if (_keepalive is null)
        {
            _keepalive = new Thread(KeepaliveLoop)
            {
                IsBackground = true,
                Name = "Galnevia virtual display keepalive",
                Priority = ThreadPriority.AboveNormal,
            };
            _keepalive.Start();
        }

        return true;
    }

    private void Close()
    {
        if (IsOpen)
        {
            PInvoke.CloseHandle(_device);
            _device = default;
        }
    }

    private static unsafe string? FindInterface(out string? problem)
    {
        var guid = s_interfaceGuid;
        // A device can arrive or leave between the size query and the list query. CR_BUFFER_SMALL
        // is retried, at most three times in all.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            uint size;
            var size_result = PInvoke.CM_Get_Device_Interface_List_Size(
                &size, &guid, default,
                CM_GET_DEVICE_INTERFACE_LIST_FLAGS.CM_GET_DEVICE_INTERFACE_LIST_PRESENT);
            if (size_result != CONFIGRET.CR_SUCCESS)
            {
                problem = $"CM_Get_Device_Interface_List_Size failed ({size_result})";
                return null;
            }

            // The size counts characters, including the list's final terminator, so a size of 1 is
            // an empty list.
            if (size <= 1)
            {
                problem = "the device interface is not present (driver not installed, or the device is disabled)";
                return null;
            }

            var buffer = new char[size];
            fixed (char* list = buffer)
            {
                var list_result = PInvoke.CM_Get_Device_Interface_List(
                    &guid, default, new PZZWSTR(list), size,
                    CM_GET_DEVICE_INTERFACE_LIST_FLAGS.CM_GET_DEVICE_INTERFACE_LIST_PRESENT);
                if (list_result == CONFIGRET.CR_BUFFER_SMALL)
                {
                    continue; // the set changed between the two calls
                }

                if (list_result != CONFIGRET.CR_SUCCESS)
                {
                    problem = $"CM_Get_Device_Interface_List failed ({list_result})";
                    return null;
                }

                // The string stops at the first null, so only the first matching interface path is
                // used.
                var path = new string(list);
                problem = path.Length == 0 ? "the device interface list is empty" : null;
                return path.Length == 0 ? null : path;
            }
        }

        problem = "the device interface list kept changing";
        return null;
    }

    private unsafe (long AdapterLuid, uint TargetId) Add(VirtualMonitorRequest request)
    {
        // SUDOVDA_ADD_REQUEST: SUDOVDA_PARAMS (28) + Name[14] + SerialNumber[14].
        var input = stackalloc byte[56];
        // Zeroing the buffer makes unused name bytes act as terminators, and WriteAscii relies on
        // this.
        new Span<byte>(input, 56).Clear();

        *(int*)(input + 0) = request.Width;
        *(int*)(input + 4) = request.Height;
        *(int*)(input + 8) = request.RefreshHz;
        *(Guid*)(input + 12) = MonitorGuid(request.Id, request.Width, request.Height, request.RefreshHz);
        // Name and serial each get 14 bytes. At most 13 characters are written, so each stays
        // null-terminated.
        WriteAscii(input + 28, 14, $"Galnevia {request.Id}");
        WriteAscii(input + 42, 14, $"FVW{request.Id:D4}");

        var output = stackalloc byte[12];
        if (!Ioctl(IoctlAdd, input, 56, output, 12, out int error))
        {
            throw new VirtualDisplayException($"adding monitor {request.Id} ({request.Width}x{request.Height}@{request.RefreshHz}) failed: {new Win32Exception(error).Message} (error {error})", error);
        }

        // SUDOVDA_ADD_AF_RESULT: ULONG64 AdapterLuid, ULONG TargetId.
        long adapterLuid = ((long)*(int*)(output + 4) << 32) | *(uint*)(output + 0);
        uint targetId = *(uint*)(output + 8);
        return (adapterLuid, targetId);
    }

    /// <summary>
    /// Deactivates one monitor. Result of the IOCTL: whether THIS call removed it —
    /// ERROR_NOT_FOUND when it is gone already.
    /// </summary>
    private unsafe bool Remove(VirtualMonitor monitor)
    {
        var guid = MonitorGuid(monitor.Id, monitor.Width, monitor.Height, monitor.RefreshHz);
        bool succeeded = Ioctl(IoctlRemove, &guid, (uint)sizeof(Guid), null, 0, out int error);
        // Not-found is expected when the target is already gone and is not recorded. Other errors
        // overwrite _problem.
        if (!succeeded && error != ErrorNotFound)
        {
            // Recorded for the diagnostics; callers report the count removed.
            _problem = $"removing monitor {monitor.Id} failed: error {error}";
        }

        return succeeded;
    }

    /// <summary>
    /// The driver's watchdog timeout in seconds; 3 when it cannot be read.
    /// </summary>
    private unsafe int WatchdogTimeoutSeconds()
    {
        uint* buffer = stackalloc uint[2];
        if (!Ioctl(IoctlGetWatchdog, null, 0, buffer, 8, out _))
        {
            return 3;
        }

        return (int)buffer[0];
    }

    /// <summary>
    /// Connected targets on this driver's adapter that this controller did not create,
    /// matched by the prefix of the device interface path.
    /// </summary>
    private List<DisplayTarget> ForeignTargets()
    {
        // The path is cut after its last '#', so "a#b#c" gives "a#b#". Targets whose adapter path
        // starts with this prefix belong to this device.
        var separator = _devicePath.LastIndexOf('#');
        if (separator <= 0)
        {
            return new List<DisplayTarget>();
        }

        var prefix = _devicePath[..(separator + 1)];
        return SafeQuery()
            .Where(t => t.Connected
                && t.AdapterDevicePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && !_monitors.Values.Any(m => m.AdapterLuid == t.AdapterLuid && m.TargetId == t.TargetId))
            .ToList();
    }

    private unsafe bool Ioctl(uint code, void* input, uint inputSize, void* output, uint outputSize, out int error)
    {
        uint returned;
        bool succeeded = PInvoke.DeviceIoControl(
            _device, code, input, inputSize, output, outputSize, &returned, null);
        // Error is 0 on success. The byte count the driver returns is discarded.
        error = succeeded ? 0 : Marshal.GetLastPInvokeError();
        return succeeded;
    }

    private static unsafe void WriteAscii(byte* destination, int capacity, string text)
    {
        // Stops one byte short of capacity, so the zeroed last byte ends the string. Each
        // character is cast to a byte.
        for (int i = 0; i < capacity - 1 && i < text.Length; i++)
        {
            destination[i] = (byte)text[i];
        }
    }

    /// <summary>
    /// Windows creates the monitor asynchronously after the IOCTL returns, so the
    /// monitor's device path is looked up in the display configuration by its adapter
    /// and target.
    /// </summary>
    private void WaitArrived(List<int> ids)
    {
        if (ids.Count == 0)
        {
            return;
        }

        var waited = Stopwatch.StartNew();
        var pending = new HashSet<int>(ids);
        // Every id is kept in pending until its adapter and target show a non-empty monitor device
        // path.
        while (pending.Count > 0)
        {
            var targets = SafeQuery();
            foreach (int id in pending.ToArray())
            {
                var monitor = _monitors[id];
                var target = targets.FirstOrDefault(t =>
                    t.AdapterLuid == monitor.AdapterLuid && t.TargetId == monitor.TargetId && t.MonitorDevicePath.Length > 0);
                if (target is not null)
                {
                    _monitors[id] = monitor with { MonitorDevicePath = target.MonitorDevicePath };
                    pending.Remove(id);
                }
            }

            // On timeout the remaining monitors keep an empty MonitorDevicePath, and no error is
            // raised.
            if (pending.Count == 0 || waited.Elapsed > _arrivalTimeout)
            {
                return;
            }

            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Removal is asynchronous: waits until the removed monitors' targets are gone or the
    /// timeout has passed.
    /// </summary>
    private void WaitGone(IReadOnlyList<VirtualMonitor> monitors)
    {
        if (monitors.Count == 0)
        {
            return;
        }

        var waited = Stopwatch.StartNew();
        while (waited.Elapsed <= _arrivalTimeout)
        {
            var targets = SafeQuery();
            // A target counts as still present while it is either connected or active.
            if (!monitors.Any(m => targets.Any(t => t.AdapterLuid == m.AdapterLuid && t.TargetId == m.TargetId && (t.Connected || t.Active))))
            {
                return;
            }

            Thread.Sleep(20);
        }
    }

    private static IReadOnlyList<DisplayTarget> SafeQuery()
    {
        // A failed query reads as "no targets": WaitGone then returns at once, and WaitArrived
        // keeps polling.
        try { return DisplayConfig.Query(false).Targets; }
        catch (Win32Exception) { return []; }
    }

    /// <summary>
    /// Pings the driver's watchdog while the device is open, at a quarter of its timeout
    /// (between 250 ms and 1 s). Two consecutive failures that mean the device is gone
    /// close it.
    /// </summary>
    private unsafe void KeepaliveLoop()
    {
        // Used until the driver's timeout has been read.
        int intervalMs = 750; // refreshed from the driver once its handle is ours
        var lastSuccess = Stopwatch.GetTimestamp();
        bool keepaliveLearned = false;

        var streak = 0;

        // Allocated once outside the loop, so the stack does not grow with each iteration.
        var secondsOutParameter = stackalloc uint[2];

        while (!_stop.Wait(intervalMs))
        {
            var device = _device;
            // While closed or paused, lastSuccess is moved forward, so the deliberate gap is not
            // recorded as the longest gap. The failure streak is also reset.
            if (device == default || Volatile.Read(ref _silent))
            {
                lastSuccess = Stopwatch.GetTimestamp();
                streak = 0;
                continue;
            }

            if (!keepaliveLearned)
            {
                uint returned;
                if (PInvoke.DeviceIoControl(device, IoctlGetWatchdog, null, 0,
                        secondsOutParameter, 8, &returned, null) && secondsOutParameter[0] > 0)
                {
                    // A quarter of the driver's timeout, at least 250 ms and at most a second.
                    intervalMs = (int)Math.Clamp(secondsOutParameter[0] * 250u, 250u, 1_000u);
                }

                keepaliveLearned = true;
            }

            uint pinged;
            if (PInvoke.DeviceIoControl(device, IoctlPing, null, 0, null, 0, &pinged, null))
            {
                long now = Stopwatch.GetTimestamp();
                long gap = now - lastSuccess;
                lastSuccess = now;
                // Keeps the largest time between successful pings. Only this thread writes the
                // value, so the read and exchange do not race.
                if (gap > Interlocked.Read(ref _longestGapTicks))
                {
                    Interlocked.Exchange(ref _longestGapTicks, gap);
                }

                Interlocked.Increment(ref _pings);
                streak = 0;
            }
            else
            {
                int error = Marshal.GetLastPInvokeError();
                _lastPingError = error;
                Interlocked.Increment(ref _pingFailures);
                // Only device-gone errors advance the streak. Other failures leave it unchanged,
                // and only a success or a pause resets it.
                if (IsDeviceGone(error))
                {
                    if (++streak >= 2)
                    {
                        DropDeadDevice(device, error);
                        // Forces the interval to be read again from whichever device is opened
                        // next.
                        keepaliveLearned = false;
                    }
                }
            }
        }
    }
}
