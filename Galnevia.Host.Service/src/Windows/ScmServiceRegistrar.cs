/*
 * The service control manager behind the service seams: the state of a service, its registration
 * (created or updated in place, LocalSystem, automatic start, restarted after a failure), its start
 * and stop, and its removal after a bounded stop. A service that does not exist answers as
 * NotInstalled rather than as an error.
 */
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Galnevia.Host.Service.Cli;
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Windows;

/// <summary>The services of this machine.</summary>
internal sealed class ScmServiceRegistrar : IServiceRegistrar, IServiceInspector, IServiceSwitch, IServiceStopper
{
    private const int ErrorServiceDoesNotExist = 1060;
    private const int ErrorServiceMarkedForDelete = 1072;
    private const uint ScManagerAllAccess = 0xF003F;
    private const uint ServiceAllAccess = 0xF01FF;
    private const uint ServiceWin32OwnProcess = 0x10;
    private const uint ServiceAutoStart = 0x2;
    private const uint ServiceErrorNormal = 0x1;
    private const uint ServiceNoChange = 0xFFFFFFFF;
    private const uint ServiceConfigDescription = 1;
    private const uint ServiceConfigFailureActions = 2;

    /// <inheritdoc />
    public ServiceRunState Query(string name)
    {
        // ServiceController reaches the service control manager only when Status is read, so a
        // missing service shows up inside the try as an InvalidOperationException wrapping Win32
        // error 1060.
        using var service = new ServiceController(name);
        try
        {
            // Paused, PausePending and ContinuePending all fall to Other.
            return service.Status switch
            {
                ServiceControllerStatus.Stopped => ServiceRunState.Stopped,
                ServiceControllerStatus.StartPending => ServiceRunState.StartPending,
                ServiceControllerStatus.Running => ServiceRunState.Running,
                ServiceControllerStatus.StopPending => ServiceRunState.StopPending,
                _ => ServiceRunState.Other,
            };
        }
        catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception { NativeErrorCode: ErrorServiceDoesNotExist })
        {
            return ServiceRunState.NotInstalled;
        }
    }

    /// <inheritdoc />
    public ServiceDetails Inspect(string name)
    {
        // Asking the service control manager first means an absent service returns before any WMI
        // query is built.
        var state = Query(name);
        if (state == ServiceRunState.NotInstalled)
        {
            return new ServiceDetails(state);
        }

        // The program and the process, as WMI knows them.
        using var search = new ManagementObjectSearcher(
            "SELECT PathName, ProcessId FROM Win32_Service WHERE Name = '" + name.Replace("'", "\\'", StringComparison.Ordinal) + "'");
        // The method returns from inside the loop on the first row and disposes that row. An empty
        // result falls through to details that carry the state alone.
        foreach (var service in search.Get().OfType<ManagementObject>())
        {
            using (service)
            {
                // WMI gives 0 for a service without a live process. That becomes null rather than
                // a process id of 0.
                var processId = service["ProcessId"] is uint id && id != 0 ? (int)id : (int?)null;
                return new ServiceDetails(state, ExecutableOf(service["PathName"] as string), processId);
            }
        }

        return new ServiceDetails(state);
    }

    /// <inheritdoc />
    public bool Install(ServiceRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        // Program and arguments are joined into the single command line the service control
        // manager stores. ExecutableOf later reads the program back out of such a line.
        var binaryPath = CommandLine.Quote(registration.ExecutablePath, registration.Arguments);
        using var manager = OpenManager();
        var created = false;
        // Whether this open succeeds decides the path. An open handle means the configuration is
        // rewritten in place, and error 1060 means the service is created. Any other error throws.
        var service = OpenServiceW(manager, registration.Name, ServiceAllAccess);
        if (service.IsInvalid)
        {
            // The error is read straight after the failed call, before Dispose or any other call
            // can run.
            var error = Marshal.GetLastPInvokeError();
            service.Dispose();
            if (error != ErrorServiceDoesNotExist)
            {
                throw new Win32Exception(error, $"The service {registration.Name} could not be opened");
            }

            // LocalSystem is the account when none is named.
            service = CreateServiceW(manager, registration.Name, registration.DisplayName, ServiceAllAccess,
                ServiceWin32OwnProcess, ServiceAutoStart, ServiceErrorNormal, binaryPath, null, IntPtr.Zero, null, null, null);
            // A failed create throws with the last error, so the method never goes on with an
            // invalid handle.
            if (service.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), $"The service {registration.Name} could not be created");
            }

            // Only the create path sets this, so the caller can tell a fresh registration (true)
            // from an update of an existing one (false).
            created = true;
        }
        else if (!ChangeServiceConfigW(service, ServiceWin32OwnProcess, ServiceAutoStart, ServiceErrorNormal, binaryPath,
                     null, IntPtr.Zero, null, null, null, registration.DisplayName))
        {
            // The handle is disposed before throwing, because the using block below is never
            // reached on this path.
            var error = Marshal.GetLastPInvokeError();
            service.Dispose();
            throw new Win32Exception(error, $"The service {registration.Name} could not be updated");
        }

        // This using owns the handle from either path, whether it was created or opened.
        using (service)
        {
            var description = new ServiceDescription { Description = registration.Description };
            // The description and failure actions are applied after both create and update, so
            // installing again brings an older registration up to date.
            ChangeServiceConfig2W(service, ServiceConfigDescription, ref description);
            SetRestartOnFailure(service);
        }

        return created;
    }

    /// <inheritdoc />
    public bool Uninstall(string name, TimeSpan stopTimeout)
    {
        // An absent service returns false without opening the service control manager.
        if (Query(name) == ServiceRunState.NotInstalled)
        {
            return false;
        }

        // A service that does not stop in time is removed all the same: Windows deletes it once it ends.
        Stop(name, stopTimeout);
        using var manager = OpenManager();
        // The service is opened again after the stop and may have disappeared in between. That
        // case is answered with false, like the early check.
        using var service = OpenServiceW(manager, name, ServiceAllAccess);
        if (service.IsInvalid)
        {
            var error = Marshal.GetLastPInvokeError();
            return error == ErrorServiceDoesNotExist
                ? false
                : throw new Win32Exception(error, $"The service {name} could not be opened");
        }

        // Error 1072 means the service is already marked for deletion, for instance when it is
        // still running. That case counts as removed and returns true.
        if (!DeleteService(service))
        {
            var error = Marshal.GetLastPInvokeError();
            if (error != ErrorServiceMarkedForDelete)
            {
                throw new Win32Exception(error, $"The service {name} could not be removed");
            }
        }

        return true;
    }

    /// <inheritdoc />
    public void Start(string name)
    {
        using var service = new ServiceController(name);
        // Start does nothing when the service is already running or starting, so calling it again
        // is harmless. It also does not wait for Running.
        if (service.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending)
        {
            return;
        }

        service.Start();
    }

    /// <inheritdoc />
    public bool Stop(string name, TimeSpan timeout)
    {
        using var service = new ServiceController(name);
        try
        {
            // Each read of Status asks the service control manager again, so the two checks can
            // see different states.
            if (service.Status == ServiceControllerStatus.Stopped)
            {
                return true;
            }

            // A stop that is already pending is only waited for, never requested a second time.
            if (service.Status != ServiceControllerStatus.StopPending)
            {
                service.Stop();
            }

            // On timeout WaitForStatus throws System.ServiceProcess.TimeoutException, which the
            // catch below turns into false. The full name is needed because
            // System.TimeoutException is a different type.
            service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            return true;
        }
        catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception { NativeErrorCode: ErrorServiceDoesNotExist })
        {
            // A service that no longer exists counts as stopped.
            return true;
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            return false;
        }
    }

    /// <summary>The program of a service's command line, without its arguments.</summary>
    internal static string? ExecutableOf(string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return null;
        }

        var line = commandLine.Trim();
        // A quoted program runs up to the next quote, or to the end of the line when no closing
        // quote follows. For example, "C:\Program Files\G\g.exe" run gives C:\Program
        // Files\G\g.exe.
        if (line[0] == '"')
        {
            var end = line.IndexOf('"', 1);
            return end < 0 ? line[1..] : line[1..end];
        }

        // Without quotes, the line is cut at the first space. So C:\g.exe run gives C:\g.exe, and
        // an unquoted path that contains a space is cut short.
        var space = line.IndexOf(' ');
        return space < 0 ? line : line[..space];
    }

    /// <summary>Restart after 5 s, 30 s and 60 s; the count starts over after a day.</summary>
    private static unsafe void SetRestartOnFailure(SafeServiceHandle service)
    {
        // The array lives on the stack and only has to outlast the ChangeServiceConfig2W call
        // below, which reads it through the Actions pointer.
        var actions = stackalloc ScAction[3];
        actions[0] = new ScAction { Type = 1, Delay = 5_000 };
        actions[1] = new ScAction { Type = 1, Delay = 30_000 };
        actions[2] = new ScAction { Type = 1, Delay = 60_000 };
        // ResetPeriod is in seconds (86,400 is one day), while each Delay is in milliseconds.
        // RebootMessage and Command stay null.
        var failure = new ServiceFailureActions { ResetPeriod = 86_400, ActionCount = 3, Actions = (IntPtr)actions };
        ChangeServiceConfig2W(service, ServiceConfigFailureActions, ref failure);
    }

    private static SafeServiceHandle OpenManager()
    {
        // Null machine and database names open the local machine's default database. A failure
        // throws with the last error, so callers always get a valid handle.
        var manager = OpenSCManagerW(null, null, ScManagerAllAccess);
        return manager.IsInvalid
            ? throw new Win32Exception(Marshal.GetLastPInvokeError(), "The service control manager could not be opened")
            : manager;
    }

    /// <summary>
    /// P/Invoke returns this handle type directly. Zero and -1 read as invalid, which the IsInvalid
    /// checks above depend on, and release closes the handle with CloseServiceHandle.
    /// </summary>
    private sealed class SafeServiceHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeServiceHandle()
            : base(ownsHandle: true)
        {
        }

        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }

    /// <summary>
    /// The field order and Unicode string marshalling of these structs must match the native
    /// layouts that ChangeServiceConfig2W reads for each info level.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceDescription
    {
        public string? Description;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ScAction
    {
        public int Type;
        public int Delay;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceFailureActions
    {
        /// <summary>
        /// ResetPeriod, RebootMessage, Command, ActionCount and Actions are in the order the native
        /// failure-actions struct expects.
        /// </summary>
        public int ResetPeriod;
        public string? RebootMessage;
        public string? Command;
        public int ActionCount;
        public IntPtr Actions;
    }

    /// <summary>
    /// SetLastError is set on every import that is checked, so that Marshal.GetLastPInvokeError
    /// returns the error of that call.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeServiceHandle OpenSCManagerW(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeServiceHandle OpenServiceW(SafeServiceHandle manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeServiceHandle CreateServiceW(SafeServiceHandle manager, string name, string displayName, uint access,
        uint serviceType, uint startType, uint errorControl, string binaryPath, string? loadOrderGroup, IntPtr tagId,
        string? dependencies, string? account, string? password);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChangeServiceConfigW(SafeServiceHandle service, uint serviceType, uint startType, uint errorControl,
        string binaryPath, string? loadOrderGroup, IntPtr tagId, string? dependencies, string? account, string? password, string displayName);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChangeServiceConfig2W(SafeServiceHandle service, uint infoLevel, ref ServiceDescription info);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChangeServiceConfig2W(SafeServiceHandle service, uint infoLevel, ref ServiceFailureActions info);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteService(SafeServiceHandle service);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
