/*
 * Persists setup's state as registry values under one product key in the 64-bit view of a
 * configured hive, opening a fresh base key on every call so no handle is held between calls. The
 * Setup subkey holds the phase summary, and Setup\Added holds what setup put on the machine, with
 * the driver and cable records told apart only by their name prefixes. Live holds the service's
 * status, and a volatile RemovalPending subkey marks a removal that has begun. Strings pass
 * through Set and Text, which treat empty as absent, and times round-trip as invariant "O" text.
 * RemoveKeyWhenEmpty prunes the product key only after Clear and ForgetRemovalPending have left it
 * with no values or subkeys.
 */
using System.Globalization;
using System.Security.AccessControl;
using System.Text.Json;
using Galnevia.Host.Platform.Audio.Microphone;
using Galnevia.Host.Service.Supervision;
using Microsoft.Win32;

namespace Galnevia.Host.Service.Setup;

/// <summary>
/// The setup machine's restart-shaped memory.
///
/// It holds what a process that is started fresh cannot know any other way: which step was
/// interrupted, what setup added, and whether a removal has begun.
///
/// Under <c>HKLM\SOFTWARE\Galnevia\Host</c> by default.
/// </summary>
public sealed class HostSummaryStore : IHostSummaryReader
{
    /// <summary>The setup machine's own memory.</summary>
    private const string SetupKey = "Setup";
    /// <summary>What setup added, under the setup key; <see cref="Clear"/> keeps it where asked to.</summary>
    private const string AddedKey = $@"{SetupKey}\Added";
    /// <summary>The service's live status, separate from the setup answer.</summary>
    private const string LiveKey = "Live";

    /// <summary>
    /// A volatile key whose existence means a removal has begun and has not been forgotten yet.
    /// </summary>
    private const string RemovalPendingKey = "RemovalPending";
    /// <summary>
    /// Every accessor joins _path with a subkey name, so changing _path moves all of the state
    /// together.
    /// </summary>
    private readonly RegistryHive _hive;
    private readonly string _path;

    public HostSummaryStore(RegistryHive hive = RegistryHive.LocalMachine,
        string path = @"SOFTWARE\Galnevia\Host")
    {
        // An empty path is refused because every subkey path is built as _path plus a backslash,
        // and RemoveKeyWhenEmpty walks upward from _path.
        ArgumentException.ThrowIfNullOrEmpty(path);

        _hive = hive;
        _path = path;
    }

    /// <summary>Reads the committed summary, or null where there is none or it cannot be read.</summary>
    public HostSummary ReadSummary()
    {
        using RegistryKey? key = Open(SetupKey, writable: false);
        // A missing key, a denied one (Open answers it as null), or a Phase that is absent or not
        // a HostSetupPhase name all give null. A summary stored without its phase therefore reads
        // as none.
        if (key is null || !Enum.TryParse(key.GetValue("Phase") as string, out HostSetupPhase phase))
        {
            return null;
        }

        // Each optional field reads null where its value is missing or empty, and the reboot time
        // also reads null where its text does not parse.
        return new HostSummary(phase,
            Text(key, "Version"),
            Text(key, "InstallPath"),
            Text(key, "ExecutableSha256"),
            Text(key, "DeviceId"),
            Text(key, "DeviceName"),
            Text(key, "ServerUrl"),
            Text(key, "InterruptedStep"),
            Time(key, "BootTimeWhenRebootWasRequested"));
    }

    public void WriteSummary(HostSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);

        using RegistryKey key = Create(SetupKey);
        // Phase is stored as its enum name, the form ReadSummary parses back; without it the whole
        // summary reads as none.
        key.SetValue("Phase", summary.Phase.ToString(), RegistryValueKind.String);
        // Set deletes the value for a null or empty field instead of storing an empty string, so a
        // field cleared in the summary loses its earlier stored value.
        Set(key, "Version", summary.Version);
        Set(key, "InstallPath", summary.InstallPath);
        Set(key, "ExecutableSha256", summary.ExecutableSha256);
        Set(key, "DeviceId", summary.DeviceId);
        Set(key, "DeviceName", summary.DeviceName);
        Set(key, "ServerUrl", summary.ServerUrl);
        Set(key, "InterruptedStep", summary.InterruptedStep);
        // The "O" format with the invariant culture keeps the offset and full precision, which
        // Time parses back with RoundtripKind.
        Set(key, "BootTimeWhenRebootWasRequested",
            summary.BootTimeWhenRebootWasRequested?.ToString("O", CultureInfo.InvariantCulture));
        // UpdatedUtc is stamped with the current UTC time on every write, whatever the summary
        // holds.
        key.SetValue("UpdatedUtc", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            RegistryValueKind.String);
    }

    /// <summary>Reads the service's latest status, or null where there is none or it cannot be
    /// read.</summary>
    public HostLiveStatus ReadLive()
    {
        using RegistryKey? key = Open(LiveKey, writable: false);
        // Here Phase is free text rather than an enum, so any non-empty string is accepted.
        if (key is null || Text(key, "Phase") is not string phase)
        {
            return null;
        }

        // Requires the phase and the time the status was written. Restarts is allowed to be
        // absent and reads back as 0.
        if (Time(key, "WrittenUtc") is not { } written)
        {
            return null;
        }

        // StreamerProcessId is only read where it is stored as a DWord, which surfaces as int; a
        // missing or differently typed value gives null.
        return new HostLiveStatus(phase,
            key.GetValue("StreamerProcessId") as int?,
            Text(key, "ReportedState"),
            Time(key, "LastHeartbeatUtc"),
            Text(key, "LastExit"),
            key.GetValue("Restarts") as int? ?? 0,
            written);
    }

    public void WriteLive(HostLiveStatus live)
    {
        ArgumentNullException.ThrowIfNull(live);

        using RegistryKey key = Create(LiveKey);
        key.SetValue("Phase", live.Phase, RegistryValueKind.String);
        // A missing process id deletes the value instead of writing 0, so ReadLive can tell "none"
        // apart from a real id.
        if (live.StreamerProcessId is { } pid)
        {
            key.SetValue("StreamerProcessId", pid, RegistryValueKind.DWord);
        }
        else
        {
            key.DeleteValue("StreamerProcessId", throwOnMissingValue: false);
        }

        Set(key, "ReportedState", live.ReportedState);
        Set(key, "LastHeartbeatUtc",
            live.LastHeartbeatUtc?.ToString("O", CultureInfo.InvariantCulture));
        Set(key, "LastExit", live.LastExit);
        // Restarts and WrittenUtc are always written, so after any successful write ReadLive finds
        // the WrittenUtc it requires.
        key.SetValue("Restarts", live.Restarts, RegistryValueKind.DWord);
        key.SetValue("WrittenUtc", live.WrittenUtc.ToString("O", CultureInfo.InvariantCulture),
            RegistryValueKind.String);
    }

    /// <summary>The display driver record setup wrote; null where there is none, or where it cannot
    /// be read.</summary>
    public DisplayDriverRecord ReadDriverRecord()
    {
        using RegistryKey? key = Open(AddedKey, writable: false);
        // The Driver DWord is only a presence marker. Its existence alone decides whether a record
        // is returned, so a record whose other values are all missing still reads as one with
        // false flags and null text.
        if (key?.GetValue("Driver") is null)
        {
            return null;
        }

        return new DisplayDriverRecord
        {
            DeviceCreated = Flag(key, "Driver.DeviceCreated"),
            InstanceId = Text(key, "Driver.InstanceId"),
            DeviceMark = Text(key, "Driver.DeviceMark"),
            DriverStoreInf = Text(key, "Driver.DriverStoreInf"),
            CertificateThumbprint = Text(key, "Driver.CertificateThumbprint"),
            AddedToRoot = Flag(key, "Driver.AddedToRoot"),
            AddedToTrustedPublisher = Flag(key, "Driver.AddedToTrustedPublisher"),
        };
    }

    public void WriteDriverRecord(DisplayDriverRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        using RegistryKey key = Create(AddedKey);
        // The driver and cable values share the Added key and are kept apart only by their Driver
        // and Cable prefixes.
        key.SetValue("Driver", 1, RegistryValueKind.DWord);
        // Booleans are stored as DWord 1 or 0, which Flag reads back as true for any non-zero int.
        key.SetValue("Driver.DeviceCreated", record.DeviceCreated ? 1 : 0, RegistryValueKind.DWord);
        Set(key, "Driver.InstanceId", record.InstanceId);
        Set(key, "Driver.DeviceMark", record.DeviceMark);
        Set(key, "Driver.DriverStoreInf", record.DriverStoreInf);
        Set(key, "Driver.CertificateThumbprint", record.CertificateThumbprint);
        key.SetValue("Driver.AddedToRoot", record.AddedToRoot ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("Driver.AddedToTrustedPublisher", record.AddedToTrustedPublisher ? 1 : 0, RegistryValueKind.DWord);
    }

    /// <summary>The microphone cable record setup wrote; null where there is none, or where it
    /// cannot be read.</summary>
    public MicrophoneCableRecord ReadCableRecord()
    {
        using RegistryKey? key = Open(AddedKey, writable: false);
        // This uses the same marker scheme as the driver record, under the Cable prefix.
        if (key?.GetValue("Cable") is null)
        {
            return null;
        }

        // Kind falls back to VbCable, the one kind the setup installs, where it is absent or not a
        // defined member. For example, the text 42 parses as a number but fails IsDefined, so it reads as VbCable.
        return new MicrophoneCableRecord
        {
            Kind = Text(key, "Cable.Kind") is { } kind && Enum.TryParse(kind, out MicrophoneCableKind value)
                && Enum.IsDefined(value) ? value : MicrophoneCableKind.VbCable,
            DeviceCreated = Flag(key, "Cable.DeviceCreated"),
            InstanceId = Text(key, "Cable.InstanceId"),
            DeviceMark = Text(key, "Cable.DeviceMark"),
            DriverStoreInf = Text(key, "Cable.DriverStoreInf"),
            SetupStarted = Text(key, "Cable.SetupStarted"),
            ProgramFolderAdded = Flag(key, "Cable.ProgramFolderAdded"),
            SettingsAdded = Flag(key, "Cable.SettingsAdded"),
        };
    }

    public void WriteCableRecord(MicrophoneCableRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        using RegistryKey key = Create(AddedKey);
        key.SetValue("Cable", 1, RegistryValueKind.DWord);
        // Kind is stored by name, the form ReadCableRecord parses back.
        key.SetValue("Cable.Kind", record.Kind.ToString(), RegistryValueKind.String);
        key.SetValue("Cable.DeviceCreated", record.DeviceCreated ? 1 : 0, RegistryValueKind.DWord);
        Set(key, "Cable.InstanceId", record.InstanceId);
        Set(key, "Cable.DeviceMark", record.DeviceMark);
        Set(key, "Cable.DriverStoreInf", record.DriverStoreInf);
        Set(key, "Cable.SetupStarted", record.SetupStarted);
        key.SetValue("Cable.ProgramFolderAdded", record.ProgramFolderAdded ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("Cable.SettingsAdded", record.SettingsAdded ? 1 : 0, RegistryValueKind.DWord);
    }

    /// <summary>Removes the cable record wholesale.</summary>
    public void ClearCableRecord()
    {
        using RegistryKey key = Open(AddedKey, writable: true);
        // With no Added key, or one that cannot be opened, there is nothing to clear.
        if (key is null)
        {
            return;
        }

        // Only the cable's values — the display record's stay.
        foreach (string name in key.GetValueNames().Where(name => name == "Cable" || name.StartsWith("Cable.", StringComparison.Ordinal)).ToArray())
        {
            // Passing throwOnMissingValue as false lets a value that vanished between listing and
            // deleting go by without an exception.
            key.DeleteValue(name, throwOnMissingValue: false);
        }
    }

    /// <summary>One value of what setup added, or null where it is absent or cannot be read.</summary>
    public string ReadAdded(string name)
    {
        using RegistryKey? key = Open(AddedKey, writable: false);
        // Through Text, an empty stored string reads as null, the same as an absent value.
        return key is null ? null : Text(key, name);
    }

    public void WriteAdded(string name, string value)
    {
        // The name must be non-empty. The value may be null or empty, in which case Set removes
        // the named value.
        ArgumentException.ThrowIfNullOrEmpty(name);

        using RegistryKey key = Create(AddedKey);
        Set(key, name, value);
    }

    /// <summary>True where a removal has been noted and not yet forgotten.</summary>
    public bool IsRemovalPending()
    {
        using RegistryKey? key = Open(RemovalPendingKey, writable: false);
        // The note is the subkey's existence alone; it holds no values. Because the key is
        // volatile, this reads false after the machine restarts.
        return key is not null;
    }

    /// <summary>Records that a removal began. The key is volatile, so the note does not outlive a
    /// restart of the machine.</summary>
    public void NoteRemovalPending()
    {
        // CreateSubKey opens the key where it already exists, so noting a removal twice still
        // leaves a single note.
        using var hklm = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);
        using RegistryKey key = hklm.CreateSubKey($@"{_path}\{RemovalPendingKey}", writable: true,
            RegistryOptions.Volatile);
    }

    /// <summary>Removes the removal note, then the product's keys where they are left empty.</summary>
    internal void ForgetRemovalPending()
    {
        // The note has to go before RemoveKeyWhenEmpty runs, because its subkey alone would keep
        // the product key from being empty.
        using (RegistryKey key = OpenRoot(writable: true))
        {
            key?.DeleteSubKeyTree(RemovalPendingKey, throwOnMissingSubKey: false);
        }

        RemoveKeyWhenEmpty();
    }

    /// <summary>Removes the service's live status and setup's own record. With
    /// <paramref name="keepAdded"/>, only the setup key's own values are removed and what setup
    /// added stays.</summary>
    public void Clear(bool keepAdded = false)
    {
        using RegistryKey key = OpenRoot(writable: true);
        if (key is null)
        {
            return;
        }

        // Live is removed in both modes.
        key.DeleteSubKeyTree(LiveKey, throwOnMissingSubKey: false);

        if (!keepAdded)
        {
            // Without keepAdded, the whole Setup tree goes, including Added with the driver and
            // cable records.
            key.DeleteSubKeyTree(SetupKey, throwOnMissingSubKey: false);
        }
        else
        {
            using RegistryKey setup = key.OpenSubKey(SetupKey, writable: true);
            if (setup is null)
            {
                return;
            }

            // Only values are deleted here, so the Setup key and its Added subkey stay. The
            // product key is then still non-empty, and RemoveKeyWhenEmpty keeps it.
            foreach (string value in setup.GetValueNames())
            {
                setup.DeleteValue(value, throwOnMissingValue: false);
            }
        }
    }

    /// <summary>Removes the product's key, and then its parent, where each is empty — at most two
    /// levels, never the top-level key, and never a key that still holds a value or a subkey.</summary>
    public void RemoveKeyWhenEmpty()
    {
        using var hklm = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);
        string path = _path;

        // With the default path SOFTWARE\Galnevia\Host: depth 0 deletes Host where it is empty,
        // then moves to SOFTWARE\Galnevia. Depth 1 deletes that where empty, then stops, because
        // the next parent, SOFTWARE, has no backslash.
        for (int depth = 0; depth < 2; depth++)
        {
            using (RegistryKey key = hklm.OpenSubKey(path))
            {
                // A key that is gone or still holds anything ends the walk, and a parent is only
                // checked after its child has been deleted.
                if (key is null || key.ValueCount > 0 || key.SubKeyCount > 0)
                {
                    return;
                }
            }

            hklm.DeleteSubKey(path, throwOnMissingSubKey: false);

            // Move up to the parent, unless the parent is a top-level key.
            int last = path.LastIndexOf('\\');
            // The check last <= 0 covers a path with no backslash or one that starts with a
            // backslash. A parent with no backslash of its own is a top-level key and is kept.
            if (last <= 0 || path[..last].IndexOf('\\') < 0)
            {
                return;
            }

            path = path[..last];
        }
    }

    /// <summary>The product's root key under the configured hive.</summary>
    private RegistryKey OpenRoot(bool writable)
    {
        // This returns null where the product key does not exist. The caller owns the returned
        // handle, while the base key is disposed here.
        using var hive = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);
        return hive.OpenSubKey(_path, writable);
    }

    private RegistryKey Open(string subKey, bool writable)
    {
        using var hklm = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);

        try
        {
            // Registry64 gives the same view whether the process runs as 32-bit or 64-bit.
            return hklm.OpenSubKey(_path + "\\" + subKey, writable);
        }
        catch (System.Security.SecurityException)
        {
            // Denied is answered the same as absent.
            return null;
        }
    }

    private RegistryKey Create(string subKey)
    {
        using var hklm = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);
        // CreateSubKey makes any missing keys along the path and opens an existing one, so writers
        // never need the product key to exist first.
        return hklm.CreateSubKey(_path + "\\" + subKey, writable: true);
    }

    private static string Text(RegistryKey key, string name)
    {
        string value = key.GetValue(name) as string;
        // Both an empty string and a non-string value read as null.
        return string.IsNullOrEmpty(value) ? null : value;
    }

    private static bool Flag(RegistryKey key, string name)
    {
        // Only a DWord (surfacing as int) other than 0 is true; a missing value or a string reads
        // as false.
        return key.GetValue(name) is int raw && raw != 0;
    }

    private static DateTimeOffset? Time(RegistryKey key, string name)
    {
        // A missing or non-string value passes null to TryParse, which fails, so the result is
        // null rather than an exception.
        return DateTimeOffset.TryParse(key.GetValue(name) as string, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out DateTimeOffset time) ? time : null;
    }

    private static void Set(RegistryKey key, string name, string value)
    {
        // Null and empty both delete the value, so the store never holds empty strings, which Text
        // would read back as null anyway.
        if (string.IsNullOrEmpty(value))
        {
            key.DeleteValue(name, throwOnMissingValue: false);
            return;
        }

        key.SetValue(name, value, RegistryValueKind.String);
    }
}
