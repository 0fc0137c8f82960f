/*
 * Applies and reverts the machine-wide settings the host service relies on. Almost every setting
 * comes in a pair: an apply method and a matching remove, restore or disable method. Most of them
 * open the 64-bit view of the local-machine registry, write only when the stored value differs,
 * and return whether anything changed. Enabling software SAS records the prior policy state under
 * the service's own key so it can be restored later. Removals then prune any ancestor keys left
 * empty through DeleteEmptyKeys. Restarting the virtual display scans the root-enumerated device
 * registry and runs pnputil once for each matching instance.
 */
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using Galnevia.Host.Platform.Displays;
using Galnevia.Host.Platform.Graphics;
using Galnevia.Host.Service.Supervision;
using Microsoft.Win32;

namespace Galnevia.Host.Service.Windows;

/// <summary>Applies and reverts the machine-wide settings the host service depends on.</summary>
internal sealed class MachineSetup : IMachineSetup
{
    /// <summary>Windows Event Log source the service registers.</summary>
    public const string EventSource = "GalneviaHost";

    /// <summary>Machine-wide system policy key holding the Software Secure Attention Sequence setting.</summary>
    private const string PolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

    /// <summary>Software Secure Attention Sequence policy value.</summary>
    private const string PolicyValue = "SoftwareSASGeneration";

    /// <summary>Policy bit that lets services generate the Secure Attention Sequence.</summary>
    private const int ServicesMayGenerate = 1;

    /// <summary>The service's private bookkeeping.</summary>
    private const string BackupKey = @"SOFTWARE\Galnevia\Host";
    /// <summary>
    /// BackupPresent holds 1 when the policy value existed before enabling and 0 when it was
    /// absent; BackupValue holds the prior value, or 0 when there was none.
    /// </summary>
    private const string BackupPresent = "SoftwareSasGenerationWasSet";
    private const string BackupValue = "SoftwareSasGenerationBefore";

    /// <summary>Registry key holding the SudoVDA virtual display driver settings.</summary>
    internal const string DisplayDriverKey = @"SOFTWARE\SudoMaker\SudoVDA";

    /// <summary>The watchdog seconds value name.</summary>
    internal const string DisplayWatchdogValue = "watchdog";

    /// <summary>Hardware ID of the SudoVDA virtual display device.</summary>
    private const string DisplayDriverHardwareId = @"root\sudomaker\sudovda";

    /// <summary>Registry root of the root-enumerated device instances.</summary>
    private const string RootDevicesKey = @"SYSTEM\CurrentControlSet\Enum\ROOT";

    /// <summary>Exit code for an operation that succeeded but needs a reboot.</summary>
    private const int RebootRequired = 3010;

    /// <summary>Windows Error Reporting local dump settings.</summary>
    private const string LocalDumpsKey = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps";

    /// <summary>DumpType value for a mini dump.</summary>
    private const int MiniDump = 1;

    /// <summary>
    /// Number of dumps Windows Error Reporting keeps; it is written as DumpCount.
    /// </summary>
    private const int DumpsKept = 5;

    /// <summary>An elevated administrator or SYSTEM; the installer itself must not assume either.</summary>
    public bool IsElevated => IsProcessElevated();

    /// <summary>An elevated administrator or SYSTEM; the installer itself must not assume either.</summary>
    public static bool IsProcessElevated()
    {
        using var currentIdentity = WindowsIdentity.GetCurrent();
        // LocalSystem is accepted directly; any other identity must be in the Administrators role.
        return currentIdentity.IsSystem || new WindowsPrincipal(currentIdentity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Whether the process runs as LocalSystem.</summary>
    public static bool IsLocalSystem()
    {
        using var currentIdentity = WindowsIdentity.GetCurrent();
        return currentIdentity.IsSystem;
    }

    /// <summary>Applies the data directory's access rules and creates its logs folder.</summary>
    public void SecureDataDirectory(string dataDirectory)
    {
        // The access rules are applied first, then the logs subfolder is created; CreateDirectory
        // does nothing if the folder already exists.
        DataDirectoryAccess.Apply(dataDirectory);
        Directory.CreateDirectory(Path.Combine(dataDirectory, "logs"));
    }

    /// <summary>
    /// Returns false and writes nothing when the services bit is already set. Otherwise it records
    /// the prior state, then ORs the bit in. Example: a stored 2 backs up present=1, value=2, and
    /// the policy becomes 3. An absent value backs up present=0, value=0, and the policy becomes 1.
    /// </summary>
    public bool EnableSoftwareSas()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var policy = machine.CreateSubKey(PolicyKey, writable: true)!;
        // A value that is not a DWORD, such as a string, becomes null here and is treated as
        // absent.
        var original = policy.GetValue(PolicyValue) as int?;
        if (((original ?? 0) & ServicesMayGenerate) != 0)
        {
            return false;
        }

        // The backup is written before the policy changes, so a later restore always has the state
        // that was there before.
        using (var backup = machine.CreateSubKey(BackupKey, writable: true)!)
        {
            backup.SetValue(BackupPresent, original is null ? 0 : 1, RegistryValueKind.DWord);
            backup.SetValue(BackupValue, original ?? 0, RegistryValueKind.DWord);
        }

        policy.SetValue(PolicyValue, (original ?? 0) | ServicesMayGenerate, RegistryValueKind.DWord);
        return true;
    }

    /// <summary>
    /// Returns false when no backup marker exists, either because the policy was never changed or
    /// because it was already restored, so repeated calls change nothing.
    /// </summary>
    public bool RestoreSoftwareSas()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var backup = machine.OpenSubKey(BackupKey, writable: true);
        // A missing backup key and a marker that is not a DWORD both count as having no backup.
        if (backup?.GetValue(BackupPresent) is not int wasSet)
        {
            return false;
        }

        using (var policy = machine.CreateSubKey(PolicyKey, writable: true)!)
        {
            // If the marker says a value existed but the saved value is missing, the policy value
            // is deleted instead of restored.
            if (wasSet != 0 && backup.GetValue(BackupValue) is int original)
            {
                policy.SetValue(PolicyValue, original, RegistryValueKind.DWord);
            }
            else
            {
                policy.DeleteValue(PolicyValue, throwOnMissingValue: false);
            }
        }

        backup.DeleteValue(BackupPresent, throwOnMissingValue: false);
        backup.DeleteValue(BackupValue, throwOnMissingValue: false);
        // The backup key is closed here, before the pruning below opens and deletes the same path.
        backup.Dispose();
        DeleteEmptyKeys(machine, BackupKey);
        return true;
    }

    /// <summary>
    ///   Removes the key at the path and each ancestor while they are empty,
    ///   stopping at the first key that has values, subkeys or cannot be deleted.
    /// </summary>
    internal static void DeleteEmptyKeys(RegistryKey machine, string path)
    {
        // The loop stops once the path has no separator, so the top-level key is never removed.
        // Example: SOFTWARE\Galnevia\Host tries Host, then SOFTWARE\Galnevia, then stops at
        // SOFTWARE.
        while (path.Contains('\\', StringComparison.Ordinal))
        {
            using (var key = machine.OpenSubKey(path))
            {
                // A missing key also stops the walk, so its ancestors are left alone.
                if (key is null || key.ValueCount > 0 || key.SubKeyCount > 0)
                {
                    break;
                }
            }

            try
            {
                machine.DeleteSubKey(path, throwOnMissingSubKey: false);
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or IOException
                or SecurityException or InvalidOperationException)
            {
                break;
            }

            // Drops the last path segment to move up to the parent key.
            path = path[..path.LastIndexOf('\\')];
        }
    }

    /// <summary>Writes the value only when it differs from the stored one.</summary>
    public bool SetDisplayWatchdog(int seconds)
    {
        // Zero or negative seconds throw before the registry is touched.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(seconds);
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var driver = machine.CreateSubKey(DisplayDriverKey, writable: true)!;
        // An absent value or one that is not a DWORD is overwritten.
        if (driver.GetValue(DisplayWatchdogValue) is int current && current == seconds)
        {
            return false;
        }

        driver.SetValue(DisplayWatchdogValue, seconds, RegistryValueKind.DWord);
        return true;
    }

    /// <summary>
    /// Reads the timeout from the driver's diagnostics rather than the registry. It returns null
    /// when the driver is unavailable or reports zero or less.
    /// </summary>
    public int? QueryDisplayWatchdog()
    {
        using var controller = new SudoVdaController();
        var diagnostics = controller.GetDiagnostics();
        return !diagnostics.Available || diagnostics.WatchdogTimeoutSeconds <= 0 ? null : diagnostics.WatchdogTimeoutSeconds;
    }

    /// <summary>
    /// Returns false when the key or the value is missing. Otherwise it deletes the value and
    /// prunes SOFTWARE\SudoMaker\SudoVDA and then SOFTWARE\SudoMaker if they are empty.
    /// </summary>
    public bool RemoveDisplayWatchdog()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var driver = machine.OpenSubKey(DisplayDriverKey, writable: true);
        if (driver?.GetValue(DisplayWatchdogValue) is null)
        {
            return false;
        }

        driver.DeleteValue(DisplayWatchdogValue, throwOnMissingValue: false);
        driver.Dispose();
        DeleteEmptyKeys(machine, DisplayDriverKey);
        return true;
    }

    /// <remarks>Takes the file name of the streamer executable.</remarks>
    public NvidiaProfileResult PreferGraphicsPerformance(string streamerFileName)
    {
        return NvidiaDriverProfile.PreferMaximumPerformance(streamerFileName);
    }

    public NvidiaProfileResult RemoveGraphicsPerformance()
    {
        return NvidiaDriverProfile.Remove();
    }

    public void PrepareChoices()
    {
        EncodingCardChoice.Prepare();
    }

    /// <summary>
    /// Returns false when no Choices key exists. Otherwise it deletes the whole subtree, then
    /// prunes starting from the parent key. That key survives while the SAS backup values are still
    /// in it.
    /// </summary>
    public bool RemoveChoices()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using (var choices = machine.OpenSubKey("SOFTWARE\\Galnevia\\Host\\Choices"))
        {
            if (choices is null)
            {
                return false;
            }
        }

        machine.DeleteSubKeyTree("SOFTWARE\\Galnevia\\Host\\Choices", throwOnMissingSubKey: false);
        DeleteEmptyKeys(machine, BackupKey);
        return true;
    }

    /// <remarks>
    ///   Restarts each SudoVDA device instance with pnputil; the argument list keeps each
    ///   instance ID intact, and CreateNoWindow keeps the child process without a window.
    /// </remarks>
    public DisplayDeviceRestart RestartDisplayDevice()
    {
        // When no instance is found, NotInstalled is returned without starting any process.
        var identifiers = FindDisplayDriverDevices();
        if (identifiers.Count == 0)
        {
            return DisplayDeviceRestart.NotInstalled;
        }

        // The result stays Restarted unless some instance times out or exits with a nonzero code.
        // One failure does not stop the remaining instances from being restarted.
        var result = DisplayDeviceRestart.Restarted;
        foreach (var identifier in identifiers)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "pnputil.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            startInfo.ArgumentList.Add("/restart-device");
            startInfo.ArgumentList.Add(identifier);
            // If the process cannot start, the exception aborts the loop, and the instances after
            // this one are not restarted.
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("pnputil could not be started.");
            // Each pnputil call gets DeviceRestartTimeout. On expiry the process is killed and the
            // instance is marked as needing a restart.
            if (!process.WaitForExit(DeviceRestartTimeout))
            {
                process.Kill();
                result = DisplayDeviceRestart.RestartNeeded;
                continue;
            }

            // Every nonzero exit code is reported the same way, as RestartNeeded.
            if (process.ExitCode != 0)
            {
                result = DisplayDeviceRestart.RestartNeeded;
            }
        }

        return result;
    }

    /// <summary>Lists the instance IDs of the root-enumerated devices carrying the SudoVDA hardware ID.</summary>
    private static List<string> FindDisplayDriverDevices()
    {
        var result = new List<string>();
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var roots = machine.OpenSubKey(RootDevicesKey);
        if (roots is null)
        {
            return result;
        }

        // Visits each class subkey under ROOT and, inside it, each device instance subkey.
        foreach (var bus in roots.GetSubKeyNames())
        {
            using var devices = roots.OpenSubKey(bus);
            if (devices is null)
            {
                continue;
            }

            foreach (var device in devices.GetSubKeyNames())
            {
                using var instance = devices.OpenSubKey(device);
                // HardwareID is a multi-string value read as string[]; instances that lack it or
                // store another type are skipped.
                if (instance?.GetValue("HardwareID") is not string[] identifiers)
                {
                    continue;
                }

                // Hardware IDs are compared ignoring case.
                if (identifiers.Any(id => string.Equals(id, DisplayDriverHardwareId, StringComparison.OrdinalIgnoreCase)))
                {
                    // Builds the instance ID that pnputil is given, in the form
                    // ROOT\class\instance.
                    result.Add($"ROOT\\{bus}\\{device}");
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Upper bound on each single pnputil restart call.
    /// </summary>
    private static readonly TimeSpan DeviceRestartTimeout = TimeSpan.FromSeconds(30);

    /// <remarks>
    ///   Has Windows Error Reporting keep the newest mini dumps of this executable in the data directory,
    ///   and writes only when the stored settings differ.
    /// </remarks>
    public bool EnableCrashDumps(string dataDirectory)
    {
        var folder = Galnevia.Diagnostics.DiagnosticsLayout.Dumps(dataDirectory);
        Directory.CreateDirectory(folder);
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // The per-program key is named after the running executable's file name and sits under
        // LocalDumps.
        using var program = machine.CreateSubKey(Path.Combine(LocalDumpsKey, ExecutableName()), writable: true)!;
        // All three settings must match, with the folder compared ignoring case, for the write to
        // be skipped; any one mismatch rewrites all three.
        var wanted = string.Equals(program.GetValue("DumpFolder") as string, folder, StringComparison.OrdinalIgnoreCase)
            && program.GetValue("DumpType") is MiniDump
            && program.GetValue("DumpCount") is DumpsKept;
        if (wanted)
        {
            return false;
        }

        // The folder is stored as an expandable string.
        program.SetValue("DumpFolder", folder, RegistryValueKind.ExpandString);
        program.SetValue("DumpType", MiniDump, RegistryValueKind.DWord);
        program.SetValue("DumpCount", DumpsKept, RegistryValueKind.DWord);
        return true;
    }

    /// <remarks>
    ///   Only the per-program key is removed; the dumps directory and the shared LocalDumps values stay.
    /// </remarks>
    public bool DisableCrashDumps()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var dumps = machine.OpenSubKey(LocalDumpsKey, writable: true);
        if (dumps is null)
        {
            return false;
        }

        using (var program = dumps.OpenSubKey(ExecutableName()))
        {
            if (program is null)
            {
                return false;
            }
        }

        // Deletes the whole per-program subtree.
        dumps.DeleteSubKeyTree(ExecutableName(), throwOnMissingSubKey: false);
        return true;
    }

    private static string ExecutableName()
    {
        // Falls back to a fixed file name when the process path is unavailable.
        return Path.GetFileName(Environment.ProcessPath ?? "Galnevia.exe");
    }

    /// <summary>Registers the event source under the Application log.</summary>
    public void RegisterEventSource()
    {
        // Checks first, since creating a source that already exists throws; this makes repeated
        // registration harmless.
        if (!EventLog.SourceExists(EventSource))
        {
            EventLog.CreateEventSource(EventSource, "Application");
        }
    }

    public void RemoveEventSource()
    {
        // Checks first, so removing a source that is not registered does nothing.
        if (EventLog.SourceExists(EventSource))
        {
            EventLog.DeleteEventSource(EventSource);
        }
    }
}
