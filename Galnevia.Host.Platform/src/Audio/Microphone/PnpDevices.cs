/*
 * Answers whether the driver's devices exist and run by asking the Windows configuration manager
 * through ConfigManagerNative. FindDevices lists every present instance under the ROOT enumerator
 * and keeps those whose hardware identifiers include the driver's. It turns each device node's
 * status bits into a started flag and a problem code. ReadAdapter does the same for one named
 * instance, without the identifier filter. Lists and hardware identifiers arrive as
 * double-null-terminated string blocks that SplitMultiString cuts apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>
/// A driver device the configuration manager knows of.
/// </summary>
/// <remarks>
/// <paramref name="ProblemCode"/> is the configuration manager's own problem code, and 0 when the
/// device is problem-free.
/// </remarks>
public sealed record DriverDeviceInfo(string InstanceId, bool IsStarted, uint ProblemCode)
{
    /// <summary>Whether the device is started and has nothing that stops it.</summary>
    public bool IsRunning => IsStarted && ProblemCode == 0;
}

/// <summary>
/// The adapter driver device.
/// </summary>
public sealed record AdapterDeviceInfo(string InstanceId, IReadOnlyList<string> HardwareIds, bool IsStarted, uint ProblemCode)
{
    /// <summary>Whether the device is started and has nothing that stops it.</summary>
    public bool IsRunning => IsStarted && ProblemCode == 0;
}

/// <summary>
/// Tells whether the audio driver's root-enumerated devices are installed and started.
/// </summary>
/// <remarks>
/// The answer comes from the configuration manager.
/// </remarks>
public sealed class PnpDriverDeviceReader : IDriverDeviceReader
{
    /// <summary>
    /// The enumerator the driver's devices are created through.
    /// </summary>
    private const string Enumerator = "ROOT";

    /// <summary>The hardware identifier the driver's devices carry.</summary>
    private const string DeviceHardwareId = "ROOT\\GalneviaAudio";

    /// <summary>
    /// Attempts allowed when the list changes size between the size query and the fetch.
    /// </summary>
    private const int ListAttempts = 5;

    private const uint StartedStatus = 0x8;                 // DN_STARTED
    private const uint HasProblemStatus = 0x400;            // DN_HAS_PROBLEM
    private const uint AllDevices = 0x101;                  // CM_GETIDLIST_FILTER_ENUMERATOR | CM_GETIDLIST_FILTER_PRESENT
    private const uint BufferSmall = 26;                    // CR_BUFFER_SMALL
    private const uint HardwareIds = 2;                     // CM_DRP_HARDWAREID

    /// <summary>
    /// The driver devices currently present on the computer.
    /// </summary>
    public IReadOnlyList<DriverDeviceInfo> FindDevices()
    {
        var devices = new List<DriverDeviceInfo>();

        foreach (var instanceId in ListInstanceIds())
        {
            // Devices that vanish or cannot be located between listing and lookup are skipped
            // rather than failing the scan.
            if (ConfigManagerNative.LocateDevNode(out var node, instanceId, 0) != 0) continue;

            // Only devices with the driver's hardware identifier belong to it.
            if (!ReadHardwareIds(node).Any(id => string.Equals(id, DeviceHardwareId, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // A device whose status cannot be read is also skipped, so the result holds only
            // devices with a known state.
            if (ConfigManagerNative.GetDevNodeStatus(out var status, out var problem, node, 0) != 0) continue;

            // The problem code is kept only when the has-problem bit is set; otherwise it reads as
            // 0 and IsRunning depends on the started bit alone.
            devices.Add(new DriverDeviceInfo(
                instanceId,
                (status & StartedStatus) != 0,
                (status & HasProblemStatus) != 0 ? problem : 0));
        }

        return devices;
    }

    /// <summary>
    /// The adapter device <paramref name="instanceId"/>, or <see langword="null"/> if it is not there.
    /// </summary>
    public AdapterDeviceInfo? ReadAdapter(string instanceId)
    {
        ArgumentException.ThrowIfNullOrEmpty(instanceId);

        // Either lookup failing gives null, the same answer as an absent device.
        if (ConfigManagerNative.LocateDevNode(out var node, instanceId, 0) != 0) return null;
        if (ConfigManagerNative.GetDevNodeStatus(out var status, out var problem, node, 0) != 0) return null;

        // Unlike FindDevices, there is no hardware identifier check: whatever device sits at
        // instanceId is reported.
        return new AdapterDeviceInfo(
            instanceId,
            ReadHardwareIds(node),
            (status & StartedStatus) != 0,
            (status & HasProblemStatus) != 0 ? problem : 0);
    }

    // The instance identifiers of the devices under ROOT.
    //
    // Listing is a size query followed by the list, and a device coming or going in between makes
    // the list not fit what was asked for; that is the only failure worth retrying.
    internal static unsafe string[] ListInstanceIds()
    {
        for (var attempt = 0; attempt < ListAttempts; attempt++)
        {
            // The length is counted in characters, terminating nulls included.
            var result = ConfigManagerNative.GetDeviceIdListSize(out var length, Enumerator, AllDevices);
            if (result != 0) throw new InvalidOperationException($"The size of the list of the devices of '{Enumerator}' cannot be asked (configuration manager error {result}).");

            // A fresh buffer on each attempt, sized by the latest query.
            var buffer = new char[length];
            fixed (char* begin = buffer)
            {
                result = ConfigManagerNative.GetDeviceIdList(Enumerator, begin, length, AllDevices);
            }

            // Success returns at once; BufferSmall loops back to a new size query, and any other
            // code throws. Five BufferSmall results in a row reach the final throw.
            if (result == 0) return SplitMultiString(buffer);
            if (result != BufferSmall) throw new InvalidOperationException($"The devices of '{Enumerator}' cannot be listed (configuration manager error {result}).");
        }

        throw new InvalidOperationException($"The devices of '{Enumerator}' keep changing and cannot be listed.");
    }

    /// <summary>
    /// The hardware identifiers of the device <paramref name="instanceId"/>, or none if it is not there.
    /// </summary>
    internal static string[] ReadHardwareIds(string instanceId)
    {
        // A node that cannot be located gives an empty array, the same as a device without
        // identifiers.
        if (ConfigManagerNative.LocateDevNode(out var node, instanceId, 0) != 0) return [];

        return ReadHardwareIds(node);
    }

    private static unsafe string[] ReadHardwareIds(uint node)
    {
        // The first call passes a null buffer, so the only expected answer is BufferSmall with
        // length set to the byte size; any other result, or a size of zero, means no identifiers.
        var length = 0u;

        // A size query, asking for nothing.
        if (ConfigManagerNative.GetDevNodeRegistryProperty(node, HardwareIds, out _,
                null, ref length, 0) != BufferSmall || length == 0)
        {
            return [];
        }

        var bytes = new byte[length];
        uint result;
        fixed (byte* begin = bytes)
        {
            // length is passed by reference again, and the conversion below uses the value it
            // returns with.
            result = ConfigManagerNative.GetDevNodeRegistryProperty(node, HardwareIds, out _, begin, ref length, 0);
        }

        if (result != 0) return [];

        // length is in bytes and each UTF-16 character takes two, so 42 bytes become 21
        // characters; an odd trailing byte is dropped.
        var characters = new char[length / 2];
        Buffer.BlockCopy(bytes, 0, characters, 0, characters.Length * 2);

        return SplitMultiString(characters);
    }

    /// <summary>
    /// The strings of a REG_MULTI_SZ, which is what the configuration manager reports.
    /// </summary>
    internal static string[] SplitMultiString(ReadOnlySpan<char> characters)
    {
        var strings = new List<string>();

        var start = 0;
        for (var i = 0; i < characters.Length; i++)
        {
            if (characters[i] != '\0') continue;
            // For 'A\0B\0\0' this yields A and B and stops at the empty string at index 4;
            // characters after the last null that no null follows are never added.
            if (i == start) break;                                          // An empty string ends the list.

            strings.Add(new string(characters[start..i]));
            start = i + 1;
        }

        return strings.ToArray();
    }
}
