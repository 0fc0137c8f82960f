/*
 * Creates, installs, inspects and removes root-enumerated device nodes and their driver packages
 * through Windows native APIs. Creation runs in order: CreateDeviceNode builds a device
 * information set, generates a ROOT instance, gives it one hardware ID and registers it.
 * InstallDriver then binds an INF to every present device with that ID within a time limit.
 * Lookups locate a node by instance ID through Configuration Manager and return null when it is
 * gone. Removal undoes the work, telling expected outcomes such as an absent node or package apart
 * from errors, which are thrown as built by DeviceApiErrors.Win32.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Galnevia.Host.Service.Setup.Drivers;

/// <summary>
/// The Windows implementation of <see cref="IDeviceInstallApi"/>: Configuration Manager for device
/// nodes, SetupAPI for creating and removing them and for removing driver packages, and Newdev for
/// installing their drivers.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDeviceInstallApi : IDeviceInstallApi
{
    /// <summary>
    /// The enumerator of the devices this service creates: every one of them is a root-enumerated
    /// node.
    /// </summary>
    private const string RootEnumerator = "ROOT";

    /// <summary>INSTALLFLAG_FORCE | INSTALLFLAG_NONINTERACTIVE.</summary>
    private const uint ForceNonInteractive = 0x5;

    public IReadOnlyList<string> FindDevices(string hardwareId)
    {
        ArgumentException.ThrowIfNullOrEmpty(hardwareId);

        var instances = new List<string>();

        // Only present ROOT devices are walked, and each one is matched on any of its hardware
        // IDs, ignoring case. Several matching nodes all come back, and none gives an empty list.
        foreach (var instanceId in ConfigManagerNative.GetPresentDeviceIds(RootEnumerator))
        {
            if (!ConfigManagerNative.TryLocate(instanceId, out var node))
            {
                // Enumerated a moment ago and gone since.
                continue;
            }

            if (ConfigManagerNative.GetHardwareIds(node).Any(id => string.Equals(
                id,
                hardwareId,
                StringComparison.OrdinalIgnoreCase
            )))
            {
                instances.Add(instanceId);
            }
        }

        return instances;
    }

    public unsafe string CreateDeviceNode(Guid classGuid, string className, string hardwareId)
    {
        ArgumentException.ThrowIfNullOrEmpty(className);
        ArgumentException.ThrowIfNullOrEmpty(hardwareId);

        // Creating the set with the class GUID ties the new element to that setup class. The using
        // disposes the handle on every path, including the throws below.
        using var set = SetupApiNative.SetupDiCreateDeviceInfoList(&classGuid, IntPtr.Zero);

        if (set.IsInvalid)
        {
            throw DeviceApiErrors.Win32("SetupDiCreateDeviceInfoList", Marshal.GetLastPInvokeError());
        }

        // SetupAPI checks the size field, so it has to be filled in before any call that writes to
        // the structure.
        var deviceData = new SpDevInfoData
        {
            Size = (uint)sizeof(SpDevInfoData),
        };

        // DICD_GENERATE_ID: the enumerator assigns a unique instance in the ROOT enumerator's tree.
        if (!SetupApiNative.SetupDiCreateDeviceInfoW(
            set,
            className,
            &classGuid,
            description: null,
            IntPtr.Zero,
            SetupApiNative.DICD_GENERATE_ID,
            &deviceData
        ))
        {
            throw DeviceApiErrors.Win32("SetupDiCreateDeviceInfoW", Marshal.GetLastPInvokeError());
        }

        // The instance ID is read before registration, and it is what the caller gets back once
        // DIF_REGISTERDEVICE has put the node in the tree.
        var instanceId = ReadInstanceId(set, &deviceData);

        // SPDRP_HARDWAREID is a multi-string property, so the value passed is the encoded byte
        // buffer and its length in bytes, not characters.
        var idBytes = SetupApiNative.EncodeMultiString(hardwareId);

        fixed (byte* buffer = idBytes)
        {
            if (!SetupApiNative.SetupDiSetDeviceRegistryPropertyW(
                set,
                &deviceData,
                SetupApiNative.SPDRP_HARDWAREID,
                buffer,
                (uint)idBytes.Length
            ))
            {
                throw DeviceApiErrors.Win32(
                    "SetupDiSetDeviceRegistryPropertyW",
                    Marshal.GetLastPInvokeError()
                );
            }
        }

        // Registration completes the creation: without DIF_REGISTERDEVICE the device is only an
        // element of the set rather than a node in the device tree.
        if (!SetupApiNative.SetupDiCallClassInstaller(
            SetupApiNative.DIF_REGISTERDEVICE,
            set,
            &deviceData
        ))
        {
            throw DeviceApiErrors.Win32(
                "SetupDiCallClassInstaller(DIF_REGISTERDEVICE)",
                Marshal.GetLastPInvokeError()
            );
        }

        return instanceId;
    }

    public bool InstallDriver(string hardwareId, string infPath, TimeSpan timeout)
    {
        ArgumentException.ThrowIfNullOrEmpty(hardwareId);
        ArgumentException.ThrowIfNullOrEmpty(infPath);

        // The call installs the driver on every present device with the hardware ID.
        var outcome = TimeLimitedCall.Run(
            () =>
            {
                // The call has no parent window and uses the force and non-interactive flags, so
                // it is not meant to show any prompt.
                var succeeded = NewDevNative.UpdateDriverForPlugAndPlayDevicesW(
                    IntPtr.Zero,
                    hardwareId,
                    infPath,
                    ForceNonInteractive,
                    out var rebootRequired
                );

                // The last error is read inside the delegate, on the thread that made the call,
                // because it is kept per thread. A success stores 0.
                return new InstallOutcome(
                    Succeeded: succeeded,
                    RebootRequired: rebootRequired,
                    Error: succeeded ? 0 : Marshal.GetLastPInvokeError()
                );
            },
            timeout: timeout,
            description: "UpdateDriverForPlugAndPlayDevicesW"
        );

        // A failed call is thrown with the error captured in the outcome, not one read now on this
        // thread.
        if (!outcome.Succeeded)
        {
            throw DeviceApiErrors.Win32("UpdateDriverForPlugAndPlayDevicesW", outcome.Error);
        }

        // A reboot pending keeps the node from starting until the machine restarts.
        return outcome.RebootRequired;
    }

    public DeviceNodeStatus? GetStatus(string instanceId)
    {
        ArgumentException.ThrowIfNullOrEmpty(instanceId);

        // A node that cannot be located, or whose status cannot be read, yields null rather than
        // an exception.
        if (!ConfigManagerNative.TryLocate(instanceId, out var node))
        {
            return null;
        }

        if (!ConfigManagerNative.TryGetStatus(node, out var status, out var problem))
        {
            return null;
        }

        // The problem code stays 0 unless the status reports a problem. Only then is the value
        // from Configuration Manager copied in.
        var result = new DeviceNodeStatus(status, 0);

        if (!result.HasProblem)
        {
            return result;
        }

        return result with { ProblemCode = (int)problem };
    }

    public string? GetPublishedInf(string instanceId)
    {
        ArgumentException.ThrowIfNullOrEmpty(instanceId);

        if (!ConfigManagerNative.TryLocate(instanceId, out var node))
        {
            return null;
        }

        // The published INF is read from the node's driver INF path property. A node that cannot
        // be located gives null.
        return ConfigManagerNative.GetStringProperty(node, ConfigManagerNative.DriverInfPath);
    }

    public string? GetNodeMark(string instanceId, string hardwareId)
    {
        ArgumentException.ThrowIfNullOrEmpty(instanceId);
        ArgumentException.ThrowIfNullOrEmpty(hardwareId);

        if (!ConfigManagerNative.TryLocate(instanceId, out var node))
        {
            return null;
        }

        // Hardware ID filtering: a node with this instance ID that belongs to a different device
        // has no mark of this one.
        if (!ConfigManagerNative.GetHardwareIds(node).Any(
            id => string.Equals(id, hardwareId, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        try
        {
            // The mark is the node's first install date, written as text with the invariant
            // culture. A node without one gets an empty string, so null means only that the node
            // is absent or carries a different hardware ID.
            return ConfigManagerNative.GetFileTimeProperty(node, ConfigManagerNative.FirstInstallDate)
                ?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }
        catch (DeviceApiException)
        {
            // A mark that cannot be read is reported as empty.
            return string.Empty;
        }
    }

    public unsafe bool RemoveDevice(string instanceId)
    {
        ArgumentException.ThrowIfNullOrEmpty(instanceId);

        // The set has no class GUID, so a device of any class can be opened by its instance ID.
        using var set = SetupApiNative.SetupDiCreateDeviceInfoList(null, IntPtr.Zero);

        if (set.IsInvalid)
        {
            throw DeviceApiErrors.Win32("SetupDiCreateDeviceInfoList", Marshal.GetLastPInvokeError());
        }

        var deviceData = new SpDevInfoData
        {
            Size = (uint)sizeof(SpDevInfoData),
        };

        if (!SetupApiNative.SetupDiOpenDeviceInfoW(set, instanceId, IntPtr.Zero, 0, &deviceData))
        {
            var error = Marshal.GetLastPInvokeError();

            // ERROR_NO_SUCH_DEVINST: already gone, so nothing is left waiting for a restart.
            if (error == unchecked((int)0xE000020B))
            {
                return false;
            }

            throw DeviceApiErrors.Win32("SetupDiOpenDeviceInfoW", error);
        }

        // Global scope: the node is removed from every hardware profile.
        var parameters = new SpRemoveDeviceParams
        {
            Header = new SpClassInstallHeader
            {
                Size = (uint)sizeof(SpClassInstallHeader),
                InstallFunction = SetupApiNative.DIF_REMOVE,
            },
            Scope = SetupApiNative.DICS_FLAG_GLOBAL,
            HardwareProfile = 0,
        };

        // The parameters are attached first so that the DIF_REMOVE call below uses the global
        // scope set above.
        if (!SetupApiNative.SetupDiSetClassInstallParamsW(
            set,
            &deviceData,
            &parameters.Header,
            (uint)sizeof(SpRemoveDeviceParams)
        ))
        {
            throw DeviceApiErrors.Win32(
                "SetupDiSetClassInstallParamsW",
                Marshal.GetLastPInvokeError()
            );
        }

        if (!SetupApiNative.SetupDiCallClassInstaller(SetupApiNative.DIF_REMOVE, set, &deviceData))
        {
            throw DeviceApiErrors.Win32(
                "SetupDiCallClassInstaller(DIF_REMOVE)",
                Marshal.GetLastPInvokeError()
            );
        }

        // The removal needs a restart to finish when the installer says so or when the node is
        // still in the tree.
        var installParameters = new SpDevInstallParams { Size = (uint)sizeof(SpDevInstallParams) };

        // If the install parameters cannot be read, this part counts as no restart. The answer
        // then rests on whether the node can still be located.
        var needsRestart =
            SetupApiNative.SetupDiGetDeviceInstallParamsW(set, &deviceData, &installParameters)
            && (installParameters.Flags
                & (SetupApiNative.DI_NEEDRESTART | SetupApiNative.DI_NEEDREBOOT)) != 0;

        // For example, a removal with no restart flag and the node gone returns false. A node
        // still found after the call returns true even with no flag.
        return needsRestart || ConfigManagerNative.TryLocate(instanceId, out _);
    }

    /// <summary>
    /// Removes a published driver package from the driver store, telling an absent package and one
    /// that devices still use apart from a failure.
    /// </summary>
    public DriverStoreRemoval DeleteDriverPackage(string publishedInf, bool force)
    {
        ArgumentException.ThrowIfNullOrEmpty(publishedInf);

        // Without force, a package still bound to devices is refused with the in-use error. With
        // force, SUOI_FORCEDELETE is passed.
        if (SetupApiNative.SetupUninstallOEMInfW(publishedInf, force ? SetupApiNative.SUOI_FORCEDELETE : 0, IntPtr.Zero))
        {
            return DriverStoreRemoval.Removed;
        }

        // The error is read straight after the failed call, before another call can overwrite it.
        var error = Marshal.GetLastPInvokeError();

        // ERROR_NOT_AN_INSTALLED_OEM_INF and ERROR_FILE_NOT_FOUND both name an absent package.
        if (error is unchecked((int)0xE000023C) or 2)
        {
            return DriverStoreRemoval.NotFound;
        }

        // ERROR_INF_IN_USE_BY_DEVICES: devices still use the package.
        return error == unchecked((int)0xE000023D)
            ? DriverStoreRemoval.InUse
            : throw DeviceApiErrors.Win32("SetupUninstallOEMInfW", error);
    }

    /// <summary>
    /// Reads the instance ID of a device in the set; an instance ID is at most 200 characters
    /// including its terminator.
    /// </summary>
    private static unsafe string ReadInstanceId(
        SetupApiNative.DeviceInfoSetHandle set,
        SpDevInfoData* data
    )
    {
        // Instance IDs are limited to 200 characters including the terminator, so one stack buffer
        // of that length is used. An ID that did not fit would make the call fail and throw.
        const int BufferLength = 200;

        var buffer = stackalloc char[BufferLength];

        uint required = 0;

        if (!SetupApiNative.SetupDiGetDeviceInstanceIdW(
            set,
            data,
            buffer,
            BufferLength,
            &required
        ))
        {
            throw DeviceApiErrors.Win32("SetupDiGetDeviceInstanceIdW", Marshal.GetLastPInvokeError());
        }

        // The string is built up to the first null character, which the call writes after the ID.
        return new string(buffer);
    }

    /// <summary>
    /// What UpdateDriverForPlugAndPlayDevicesW reports for one device, copied out of the
    /// out-args so that the call runs on the watchdog's thread while the read happens on this
    /// one.
    /// </summary>
    private sealed record InstallOutcome(bool Succeeded, bool RebootRequired, int Error);
}
