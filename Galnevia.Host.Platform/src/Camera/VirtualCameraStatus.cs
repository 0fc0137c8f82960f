/*
 * Builds a one-shot, read-only snapshot of the facts that decide whether a virtual camera can be
 * published. Collect is the single entry point. It probes the Media Foundation API, asks the OS
 * whether software sources are supported, and takes registration and device reports from other
 * helpers. It then queries each named service through the Service Control Manager and the
 * registry, reads the Smart App Control policy value, and reads the shared frame section's owner.
 * Each helper opens and closes its own handles or keys, so nothing is held between calls, and
 * failures become descriptive strings or null rather than exceptions.
 */
using System.Runtime.InteropServices;
using Windows.Win32;
using Microsoft.Win32;

using Windows.Win32.Foundation;
using Windows.Win32.System.Services;

namespace Galnevia.Host.Platform.Camera;

/// <summary>
/// Everything that decides whether a virtual camera appears and works, gathered in one place.
/// It exists so the probe below and the GUI show the same facts — "it doesn't work for some
/// users, and I don't know why" stops being a guess the moment a snapshot travels with a
/// bug report. Collecting this changes nothing: every field is read, none is written.
/// </summary>
/// <param name="WindowsBuild">The build the class names and the DirectShow interfaces key on.</param>
/// <param name="MinimumBuild">What this app targets — the platform floor.</param>
/// <param name="ApiAvailable">Whether the virtual-camera interfaces exist at all on this build.</param>
/// <param name="ApiDetail">On failure, the loader's own words.</param>
/// <param name="SoftwareSourceSupported">
/// The OS's answer to "can an app publish a virtual camera". This is the switch behind builds
/// that have the right classes but refuse them — the Surface laptops. Null when the API is missing.
/// </param>
/// <param name="Registration">Whether the user selected the classes that were already registered.</param>
/// <param name="CameraDevices">
/// Cameras that have been seen on this machine before, not cameras present now.
/// </param>
/// <param name="Services">The two services the platform needs, and whether either has been turned off.</param>
/// <param name="SmartAppControl">
/// Windows Smart App Control's current state, read only if the policy key already holds a value —
/// this never asks the machine what state it <i>should</i> be in, only what it is in.
/// </param>
/// <param name="FrameSection">
/// Whether the fixed frame exchange already exists and who owns it, read without creating it —
/// an instance that outlived a copy of the host would otherwise keep showing that copy's frame.
/// </param>
/// <param name="DirectShow">
/// The DirectShow path's classes and user handlers, gathered by the same old-Windows branch that
/// reads them. Null on a build new enough that the DirectShow path is never used.
/// </param>
public sealed record VirtualCameraStatus(
    int WindowsBuild,
    int MinimumBuild,
    bool ApiAvailable,
    string ApiDetail,
    bool? SoftwareSourceSupported,
    VirtualCameraRegistrationReport Registration,
    CameraDeviceScan CameraDevices,
    IReadOnlyList<CameraServiceState> Services,
    string SmartAppControl,
    string FrameSection)
{
    /// <summary>The services virtual cameras are published through, and both are needed.</summary>
    public static IReadOnlyList<string> ServiceNames { get; } = ["FrameServer", "FrameServerMonitor"];

    /// <summary>
    /// Set through the initializer in Collect rather than the constructor, so it stays null unless
    /// the build check chooses the DirectShow branch.
    /// </summary>
    public DirectShowRegistrationReport? DirectShow { get; init; }

    /// <summary>Builds the snapshot from live observations. No step writes or registers.</summary>
    public static VirtualCameraStatus Collect()
    {
        var (apiAvailable, apiDetail) = MediaFoundationVirtualCameraDevice.ProbeApi();
        // Both variables read the same OS build: native is what the snapshot reports, and build
        // decides the DirectShow branch below.
        var build = Environment.OSVersion.Version.Build;
        var native = Environment.OSVersion.Version.Build;
        // The floor reported as MinimumBuild; the DirectShow check below compares against the same
        // literal, so changing one means changing both.
        var minimum = 22621;

        // The support question is asked only when the probe found the API; otherwise the field
        // stays null, which separates "API missing" from "refused".
        bool? support = apiAvailable ? AskTypeSupported() : null;

        var registration = VirtualCameraRegistration.Inspect();
        var devices = VirtualCameraCleanup.Scan(null);

        // Spread into a list so every service is queried once, now and in ServiceNames order,
        // rather than lazily whenever a reader enumerates it.
        IReadOnlyList<CameraServiceState> services = [.. ServiceNames.Select(QueryService)];

        return new VirtualCameraStatus(
            native,
            minimum,
            apiAvailable,
            apiDetail,
            support,
            registration,
            devices,
            services,
            ReadSmartAppControl(),
            DescribeFrameSection())
        {
            // Below the minimum this machine never uses the modern API, so it is the only
            // thing that says whether the fallback can work at all.
            DirectShow = build < 22621 ? DirectShowCamera.Inspect() : null,
        };
    }

    /// <summary>
    /// <c>IMFVirtualCamera::IsTypeSupported</c>, answered once. It needs the platform started,
    /// so the start, the answer and the shutdown stay as close together as possible here.
    /// </summary>
    private static bool? AskTypeSupported()
    {
        var started = false;
        try
        {
            // A negative HRESULT counts as not started, so the finally shuts down only a platform
            // this call started and startup and shutdown stay balanced.
            started = MediaFoundationNative.MFStartup(0x20070 /* MF_VERSION */, 0) >= 0;
            // A failing HRESULT gives null, distinct from false, so "could not ask" is never
            // reported as "refused"; any non-zero flag counts as supported.
            return MediaFoundationNative.MFIsVirtualCameraTypeSupported(0, out var supported) < 0
                ? null
                : supported != 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // A missing library or export means the API cannot be reached and is reported the same
            // way as a failed call.
            return null;
        }
        finally
        {
            if (started)
            {
                MediaFoundationNative.MFShutdown();
            }
        }
    }

    /// <summary>
    /// Read, not enumerated: this is the policy the OS holds, and asking it anything — listing
    /// cameras, trying to open one — is what triggers the evaluation whose outcome is being
    /// recorded here.
    /// </summary>
    internal static string ReadSmartAppControl()
    {
        try
        {
            // The 64-bit view is opened explicitly so a 32-bit process reads the native hive
            // rather than the redirected one.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var policy = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CI\Policy");
            // A missing key, a missing value or a value that is not a DWORD all fall through to
            // "not present".
            if (policy?.GetValue("VerifiedAndReputablePolicyState") is not int state)
            {
                return "not present";
            }
            return DescribeSmartAppControl(state);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Access and I/O failures become a string so one unreadable key never aborts the whole
            // snapshot.
            return "unknown (the policy key cannot be read)";
        }
    }

    /// <summary>The three states Smart App Control uses; anything else is reported as itself rather than guessed at.</summary>
    internal static string DescribeSmartAppControl(int state) => state switch
    {
        0 => "Off",
        1 => "Enforcement",
        2 => "Evaluation",
        _ => $"unknown (value {state})",
    };

    /// <summary>
    /// One query per service. Asking the Service Control Manager rather than reading names
    /// out of the registry: that records that a service <em>exists</em>, not whether it will run.
    /// </summary>
    private static unsafe CameraServiceState QueryService(string name)
    {
        // Read before any SCM handle is opened so every return path below, including the early
        // failures, still carries the start type.
        var startType = ReadStartType(name);
        var manager = default(SC_HANDLE);
        var handle = default(SC_HANDLE);
        try
        {
            // Connect rights only, the least access needed to open a service for a status query.
            manager = PInvoke.OpenSCManager(default(PCWSTR), default(PCWSTR), 1 /* SC_MANAGER_CONNECT */);
            if (manager.Value == 0)
            {
                // The error is read straight after the failing call, before another call can
                // overwrite the last P/Invoke error.
                return new CameraServiceState(name, $"unknown (OpenSCManager error {Marshal.GetLastPInvokeError()})", startType);
            }
            // The string is pinned only for the OpenService call, because the name is not needed
            // once the handle is returned.
            fixed (char* pName = name)
            {
                handle = PInvoke.OpenService(manager, new PCWSTR(pName), 4 /* SERVICE_QUERY_STATUS */);
            }
            if (handle.Value == 0)
            {
                var code = Marshal.GetLastPInvokeError();
                // Error 1060 is mapped to "not installed" to separate a missing service from other
                // open failures; every other code is carried through as a number.
                return new CameraServiceState(name, code == 1060 ? "not installed" : $"unknown (OpenService error {code})", startType);
            }
            SERVICE_STATUS_PROCESS status;
            uint needed;
            // The struct lives on the stack and is passed as a byte buffer sized exactly to it, so
            // the needed count is never consulted.
            var ok = PInvoke.QueryServiceStatusEx(
                handle,
                SC_STATUS_TYPE.SC_STATUS_PROCESS_INFO,
                (byte*)&status,
                (uint)sizeof(SERVICE_STATUS_PROCESS),
                &needed);
            return ok
                ? new CameraServiceState(name, DescribeServiceState((uint)status.dwCurrentState), startType)
                : new CameraServiceState(name, $"unknown (QueryServiceStatusEx error {Marshal.GetLastPInvokeError()})", startType);
        }
        finally
        {
            // Handles are closed in reverse order of opening; each is checked first because the
            // early returns leave one or both at the default zero value.
            if (handle.Value != 0)
            {
                PInvoke.CloseServiceHandle(handle);
            }
            if (manager.Value != 0)
            {
                PInvoke.CloseServiceHandle(manager);
            }
        }
    }

    /// <summary>The SCM's states by name. An unrecognised value is carried through, not smoothed over.</summary>
    internal static string DescribeServiceState(uint state) => state switch
    {
        1 => "Stopped",
        2 => "StartPending",
        3 => "StopPending",
        4 => "Running",
        5 => "ContinuePending",
        6 => "PausePending",
        7 => "Paused",
        _ => $"unknown (state {state})",
    };

    /// <summary>
    /// The service's StartType, read from the registry rather than by a second pass over the
    /// SCM: a disabled <c>FrameServer</c> fails every acquisition attempt.
    /// </summary>
    private static string ReadStartType(string name)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey($"SYSTEM\\CurrentControlSet\\Services\\{name}");
            // Same pattern as the policy read: an absent key, an absent value or a non-DWORD value
            // all give "unknown".
            if (key?.GetValue("Start") is not int start)
            {
                return "unknown";
            }
            return DescribeStartType(start);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return "unknown";
        }
    }

    /// <summary>The SCM's start types by name; an unrecognised value is carried through rather than guessed at.</summary>
    internal static string DescribeStartType(int start) => start switch
    {
        0 => "Boot",
        1 => "System",
        2 => "Automatic",
        3 => "Manual",
        4 => "Disabled",
        _ => $"unknown ({start})",
    };

    /// <summary>
    /// Opens rather than creates, and says who owns what it finds. An instance that outlived a
    /// copy of the host leaves a frame that copy wrote — so this is what tells a reader whether
    /// a camera that shows the wrong frame is the host's fault or this file's.
    /// </summary>
    private static unsafe string DescribeFrameSection()
    {
        HANDLE section;
        // Opened by a fixed name with read and read-control access only, so a section that does
        // not exist is never created here.
        fixed (char* pName = @"Global\GalneviaVCam.v1.Frames")
        {
            section = PInvoke.OpenFileMapping(
                0x20004 /* FILE_MAP_READ | READ_CONTROL */,
                false,
                new PCWSTR(pName));
        }
        if (section.IsNull)
        {
            // The error is read before any other call, and each known code maps to the condition
            // named in its string.
            var error = Marshal.GetLastPInvokeError();
            return error switch
            {
                2 => "absent",
                5 => "present, but this process may not open it",
                6 => "name is held by an object that is not a section",
                _ => $"unknown (OpenFileMapping error {error})",
            };
        }
        try
        {
            // OwnerOf returns null on failure and puts its error in the out value; a found owner
            // is also checked against what the writer accepts and flagged when it falls outside
            // that.
            return VirtualCameraSection.OwnerOf(section, out var error) is { } owner
                ? $"present, owner {owner}" + (VirtualCameraSection.IsAcceptableOwner(owner) ? "" : " (not acceptable to the writer)")
                : $"present, owner unknown (error {error})";
        }
        finally
        {
            // Closed on every path once opened; the failure paths above return before a handle
            // exists, so they need no close.
            PInvoke.CloseHandle(section);
        }
    }
}
