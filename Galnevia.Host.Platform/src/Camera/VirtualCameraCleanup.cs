/*
 * Lists every interface in the video camera category, including those of devices that are no
 * longer present, and keeps only the interfaces whose registry value names the virtual camera's
 * source class id. For each interface it keeps, it reads the device instance id from the
 * interface's properties and checks whether that device is present, which gives a scan. Cleanup
 * then takes each scanned instance that is a software device, removes its subtree and uninstalls
 * its device node. Failures are collected as problem strings instead of being thrown, so one bad
 * interface never stops the others, and the report compares the removals that worked against
 * everything found.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Devices.DeviceAndDriverInstallation;
using Windows.Win32.Devices.Properties;
using Windows.Win32.Foundation;
using Windows.Win32.System.Registry;
using static Windows.Win32.Devices.DeviceAndDriverInstallation.CM_GET_DEVICE_INTERFACE_LIST_FLAGS;
using static Windows.Win32.Devices.DeviceAndDriverInstallation.CM_LOCATE_DEVNODE_FLAGS;

namespace Galnevia.Host.Platform.Camera;

/// <summary>What cleanup found and did.</summary>
public sealed record CameraCleanupReport(
    int InterfacesExamined,
    IReadOnlyList<CameraNodeRemoval> Removals,
    IReadOnlyList<string> Problems)
{
    /// <summary>How many stale camera installations were found.</summary>
    public int Found => Removals.Count;

    /// <summary>How many of them are gone once this is over.</summary>
    public int Removed => Removals.Count(removal => removal.Removed);

    /// <summary>Whether nothing found had to be left behind and nothing failed.</summary>
    public bool Succeeded => Problems.Count == 0 && Removed == Found;
}

/// <summary>
/// Removes the virtual camera installations that carry the class id the filter
/// was registered with.
///
/// The match is on the registered class id, so a webcam or an anonymous camera is
/// never touched. Only software devices are removed.
/// </summary>
public static class VirtualCameraCleanup
{
    /// <summary>The interface class every capture device instance belongs to.</summary>
    public static readonly Guid VideoCameraCategory =
        new("E5323777-F976-4F5B-9B55-B94699C46E44");

    /// <summary>The device value under which a camera's source class id is recorded.</summary>
    private const string SourceValueName = "CustomCaptureSourceClsid";

    /// <summary>The subkey of a capture device instance's device key that holds its settings.</summary>
    private const string ParametersKeyName = "Device Parameters";

    /// <summary>KEY_READ.</summary>
    private const uint KeyRead = 0x00020019;

    /// <summary>
    /// These are passed to CM_Open_Device_Interface_Key as its disposition and registry kind in
    /// ReadSourceClassId, and to CM_Query_And_Remove_SubTree as its flags in Remove.
    /// </summary>
    private const uint OpenExisting = 1;
    private const uint RegistrySoftware = 0;
    private const uint RemoveQuietly = 3;

    /// <summary>Software device instance ids are <c>&lt;owner&gt;\&lt;service&gt;\&lt;id&gt;</c>.</summary>
    private const string SoftwareDevicePrefix = "SWD\\";

    /// <summary>DEVPKEY_Device_InstanceId (devpkey.h).</summary>
    private const uint InstanceIdPropertyId = 256;

    /// <summary>
    /// Together with InstanceIdPropertyId, this forms the property key that ReadInstanceId asks
    /// each interface for.
    /// </summary>
    private static readonly Guid InstanceIdFormat =
        new("78c34fc8-104a-4aca-9ea4-524d52996e57");

    /// <summary>
    /// Finds every camera interface whose filter is the virtual camera, whether
    /// or not its installation is still there behind it.
    ///
    /// For one that is, the device instance it belongs to is read from the
    /// interface's own properties.
    /// </summary>
    public static CameraDeviceScan Scan(Action<string>? log = null)
    {
        List<CameraDeviceNode> nodes = [];
        List<string> problems = [];

        // A failed listing gives an empty list plus one problem, so the scan still returns, with
        // zero interfaces examined, instead of throwing.
        var interfaces = ListInterfaces(out string? problem);
        if (problem is not null)
        {
            problems.Add(problem);
        }

        foreach (string interfacePath in interfaces)
        {
            // A null class id fails MatchesSource, so the interface is skipped without any problem
            // being recorded. It is null when the key cannot be opened or the value is missing or
            // is not a string.
            string? classId = ReadSourceClassId(interfacePath);
            if (!MatchesSource(classId))
            {
                continue;
            }

            string? instanceId = ReadInstanceId(interfacePath, out string? instanceProblem);

            // The class id is the only reason we have for touching this device, so it
            // is recorded whether or not its device instance is known.
            if (instanceId is null)
            {
                problems.Add($"{interfacePath}: {instanceProblem}");
                log?.Invoke($"camera interface {interfacePath} is ours, but its device instance is unknown: {instanceProblem}");
                // classId cannot be null here because MatchesSource accepted it. The presence
                // stays null because there is no instance id to locate.
                nodes.Add(new CameraDeviceNode(interfacePath, null, classId!, null));
                continue;
            }

            // A null presence is still recorded here. That happens for an id that is not a
            // software device or for an unexpected lookup result. Remove makes its own check
            // before it acts.
            bool? present = IsPresent(instanceId);
            log?.Invoke($"camera device {instanceId} carries our class id (interface {interfacePath}), {Describe(present)}");
            nodes.Add(new CameraDeviceNode(interfacePath, instanceId, classId!, present));
        }

        return new CameraDeviceScan(interfaces.Count, nodes, problems);
    }

    private static string Describe(bool? present) => present switch
    {
        true => "present",
        false => "not present, only remembered",
        _ => "whether it is present is not known"
    };

    /// <summary>
    /// Finds the virtual camera installations and removes each of them, logging
    /// what happened to every one.
    /// </summary>
    public static CameraCleanupReport RemoveStale(Action<string>? log = null)
    {
        // Scan problems go straight into the report. So Succeeded is false whenever any interface
        // could not be listed or read, even if every device that was found was removed.
        var scan = Scan(log);
        List<CameraNodeRemoval> removals = [];

        foreach (var node in scan.Nodes)
        {
            // Every node is tried, including those without a known instance id. Those come back
            // with Removed false, which keeps Removed below Found.
            CameraNodeRemoval removal = Remove(node);
            log?.Invoke(
                $"camera device {node.InstanceId ?? node.InterfacePath}: " +
                removal.Detail);
            removals.Add(removal);
        }

        return new CameraCleanupReport(scan.InterfacesExamined, removals, scan.Problems);
    }

    /// <summary>
    /// Trimming before parsing lets surrounding whitespace through, and any format Guid.TryParse
    /// accepts, such as braces, also matches. Null or unparsable text gives false.
    /// </summary>
    internal static bool MatchesSource(string? value) =>
        Guid.TryParse(value?.Trim(), out var parsed) &&
        parsed == VirtualCameraRegistration.SourceClassId;

    /// <summary>
    /// Whether a software device instance is present: <see langword="null"/> when the
    /// identifier does not name a software device or the lookup fails for another reason.
    /// </summary>
    internal static bool? IsPresent(string instanceId)
    {
        // This check comes first so that only SWD\ ids ever reach Configuration Manager. A ROOT\
        // id or a blank id returns null without any native call.
        if (!IsRemovableInstanceId(instanceId))
        {
            return null;
        }

        CONFIGRET result;
        unsafe
        {
            fixed (char* id = instanceId)
            {
                // The normal flag finds only a present devnode. A remembered but absent one
                // answers CR_NO_SUCH_DEVNODE, which maps to false below. Any other result maps to
                // null.
                result = PInvoke.CM_Locate_DevNode(
                    out _,
                    new PWSTR(id),
                    CM_LOCATE_DEVNODE_NORMAL);
            }
        }

        return result switch
        {
            CONFIGRET.CR_SUCCESS => true,
            CONFIGRET.CR_NO_SUCH_DEVNODE => false,
            _ => null
        };
    }

    /// <summary>
    /// Removes the device of an interface found by <see cref="Scan"/>.
    ///
    /// The device is located with phantoms included, so an instance that is no longer
    /// present can still be removed. Its subtree is then removed and its device node
    /// uninstalled; the removal counts as done when either of the two succeeds.
    /// </summary>
    internal static unsafe CameraNodeRemoval Remove(CameraDeviceNode node)
    {
        // A node recorded by Scan without an instance id ends here, and no native call is made for
        // it.
        if (node.InstanceId is null)
        {
            return new CameraNodeRemoval(
                node,
                false,
                "its device instance is not known, so it cannot be removed");
        }

        // Only ever a software device, so this is checked even though the identifier
        // could only have come from an interface that was found through our own class id.
        if (!IsRemovableInstanceId(node.InstanceId))
        {
            return new CameraNodeRemoval(
                node,
                false,
                $"refused: '{node.InstanceId}' is not a software device");
        }

        uint devInst;
        CONFIGRET located;
        fixed (char* id = node.InstanceId)
        {
            located = PInvoke.CM_Locate_DevNode(
                out devInst,
                new PWSTR(id),
                CM_LOCATE_DEVNODE_PHANTOM);
        }

        // If locating fails, neither removal call is attempted, and the failure code goes into the
        // detail.
        if (located != CONFIGRET.CR_SUCCESS)
        {
            return new CameraNodeRemoval(node, false, $"CM_Locate_DevNode failed ({located})");
        }

        PNP_VETO_TYPE veto;
        // The subtree removal and the uninstall are both attempted every time, and the uninstall
        // runs even after a veto. removed is true if either call returns CR_SUCCESS. For example,
        // a vetoed subtree removal followed by a successful uninstall still counts as removed.
        // veto is read only when the result is CR_REMOVE_VETOED.
        CONFIGRET registered = PInvoke.CM_Query_And_Remove_SubTree(
            devInst,
            &veto,
            default,
            0,
            RemoveQuietly);

        CONFIGRET uninstalled = PInvoke.CM_Uninstall_DevNode(devInst, 0);

        bool removed = uninstalled == CONFIGRET.CR_SUCCESS ||
            registered == CONFIGRET.CR_SUCCESS;

        return new CameraNodeRemoval(
            node,
            removed,
            $"CM_Query_And_Remove_SubTree {registered}" +
            (registered == CONFIGRET.CR_REMOVE_VETOED ? $" (veto {veto})" : "") +
            $", CM_Uninstall_DevNode {uninstalled}");
    }

    /// <summary>Whether an identifier could name a device software created, as opposed to <c>ROOT\…</c>.</summary>
    internal static bool IsRemovableInstanceId(string instanceId) =>
        !string.IsNullOrWhiteSpace(instanceId) &&
        instanceId.Length > SoftwareDevicePrefix.Length &&
        instanceId.StartsWith(SoftwareDevicePrefix, StringComparison.OrdinalIgnoreCase);

    private static unsafe List<string> ListInterfaces(out string? problem)
    {
        // The category is copied to a local so that its address can be passed to both the size
        // call and the list call.
        var category = VideoCameraCategory;

        // The list can grow between asking for its size and reading it, so it is
        // asked for again while the buffer turns out to be too small.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            uint size;
            // ALL_DEVICES includes the interfaces of devices that are not present, which is how
            // remembered installations are found at all.
            CONFIGRET sized = PInvoke.CM_Get_Device_Interface_List_Size(
                &size,
                &category,
                default,
                CM_GET_DEVICE_INTERFACE_LIST_ALL_DEVICES);
            if (sized != CONFIGRET.CR_SUCCESS)
            {
                problem = $"CM_Get_Device_Interface_List_Size failed ({sized})";
                return [];
            }

            // The buffer always holds at least two chars, enough for the double NUL that ends an
            // empty multi-string. For example, a size of 0 becomes a 2-char buffer.
            char[] buffer = new char[Math.Max(size, 2)];
            CONFIGRET result;
            fixed (char* interfaces = buffer)
            {
                result = PInvoke.CM_Get_Device_Interface_List(
                    &category,
                    default,
                    new PZZWSTR(interfaces),
                    (uint)buffer.Length,
                    CM_GET_DEVICE_INTERFACE_LIST_ALL_DEVICES);
            }

            // Only a buffer that is too small leads to another attempt. After the third attempt
            // the loop falls through to the problem below, and the list is empty.
            if (result == CONFIGRET.CR_BUFFER_SMALL)
            {
                continue;
            }

            if (result != CONFIGRET.CR_SUCCESS)
            {
                problem = $"CM_Get_Device_Interface_List failed ({result})";
                return [];
            }

            problem = null;
            return SplitMultiString(buffer);
        }

        problem = "the list of camera interfaces kept changing";
        return [];
    }

    /// <summary>
    /// Splits a multi-string: strings separated by a single <c>NUL</c> and ended by
    /// an empty string. Stops at the first empty string, whether or not the buffer
    /// runs out in it.
    /// </summary>
    internal static List<string> SplitMultiString(ReadOnlySpan<char> buffer)
    {
        List<string> strings = [];
        int start = 0;
        for (int i = 0; i < buffer.Length; i++)
        {
            if (buffer[i] != 0)
            {
                continue;
            }

            // An empty string ends the list, whether it comes from two NULs in a row or a NUL at
            // the start. For example, "a\0b\0\0x" gives [a, b], and x is ignored.
            if (i == start)
            {
                return strings;
            }

            strings.Add(new string(buffer[start..i]));
            start = i + 1;
        }

        // A last string with no NUL after it is still kept. For example, "a\0b" gives [a, b].
        if (start < buffer.Length)
        {
            strings.Add(new string(buffer[start..]));
        }

        return strings;
    }

    private static unsafe string? ReadSourceClassId(string interfacePath)
    {
        HKEY handle = default;
        CONFIGRET opened;
        fixed (char* path = interfacePath)
        {
            // This opens the existing software key of the interface for reading. If it cannot be
            // opened, that means no class id rather than an error, so the interface is simply not
            // matched.
            opened = PInvoke.CM_Open_Device_Interface_Key(
                new PCWSTR(path),
                KeyRead,
                OpenExisting,
                &handle,
                RegistrySoftware);
        }

        if (opened != CONFIGRET.CR_SUCCESS)
        {
            return null;
        }

        // Wrapping the HKEY with ownsHandle true means disposing it closes the native key on every
        // return path below.
        using var handleValue = new SafeRegistryHandle((nint)handle.Value, ownsHandle: true);
        using RegistryKey key = RegistryKey.FromHandle(handleValue);

        // The value is looked for on the interface key first and only then under Device
        // Parameters. A value that is not a string counts as missing in either place.
        if (key.GetValue(SourceValueName) is string onInterface)
        {
            return onInterface;
        }

        using RegistryKey? parameters = key.OpenSubKey(ParametersKeyName);
        return parameters?.GetValue(SourceValueName) as string;
    }

    private static unsafe string? ReadInstanceId(string interfacePath, out string? problem)
    {
        var propertyKey = new DEVPROPKEY
        {
            fmtid = InstanceIdFormat,
            pid = InstanceIdPropertyId
        };

        CONFIGRET sized;
        DEVPROPTYPE type;
        uint size = 0;

        fixed (char* path = interfacePath)
        {
            // The first call passes no buffer, only to learn the size in bytes. CR_BUFFER_SMALL is
            // the expected answer, success is also accepted, and anything else is a problem.
            sized = PInvoke.CM_Get_Device_Interface_Property(
                new PCWSTR(path),
                &propertyKey,
                &type,
                null,
                &size,
                0);
            if (sized != CONFIGRET.CR_BUFFER_SMALL && sized != CONFIGRET.CR_SUCCESS)
            {
                problem = $"CM_Get_Device_Interface_Property failed ({sized})";
                return null;
            }

            byte[] buffer = new byte[size];
            CONFIGRET result;
            fixed (byte* value = buffer)
            {
                // The same pinned path is used for the second call, which fills the buffer and
                // updates size to the number of bytes actually written.
                result = PInvoke.CM_Get_Device_Interface_Property(
                    new PCWSTR(path),
                    &propertyKey,
                    &type,
                    value,
                    &size,
                    0);
            }

            if (result != CONFIGRET.CR_SUCCESS)
            {
                problem = $"CM_Get_Device_Interface_Property failed ({result})";
                return null;
            }

            // The bytes are read as UTF-16 chars and the trailing NULs are trimmed. For example,
            // 36 bytes give 18 chars, and dropping the final NUL leaves a 17-char id.
            string instanceId = MemoryMarshal.Cast<byte, char>(buffer.AsSpan(0, (int)size))
                .TrimEnd('\0').ToString();
            // An id that is empty or blank after trimming is treated like a failed read. Scan then
            // records the interface without an instance id.
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                problem = "the device instance of the interface is empty";
                return null;
            }

            problem = null;
            return instanceId;
        }
    }
}
