/*
 * The machine the manual setup changes, on Windows: this process's rights and executable, the
 * product's folder under Program Files, the single-instance claim of setup, the data folder, the
 * processes that run off the installed copy, the display driver's stored settings, the service's
 * status file, the entry of Apps and features, the start at sign-in, and the deleting of folders
 * (a file in use goes at the next restart).
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Galnevia.Diagnostics;
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Supervision;
using Microsoft.Win32;

namespace Galnevia.Host.Service.Windows;

/// <summary>The setup's view of this Windows machine.</summary>
internal sealed class WindowsSetupPlatform : ISetupPlatform
{
    /// <summary>The first Windows build the host runs on (Windows 10 2004).</summary>
    private const int MinimumBuild = 19041;

    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Galnevia";
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Galnevia";
    private const string LockName = @"Global\Galnevia.Setup";

    /// <summary>MOVEFILE_DELAY_UNTIL_REBOOT.</summary>
    private const int DelayUntilReboot = 0x4;

    /// <inheritdoc />
    public bool IsElevated => MachineSetup.IsProcessElevated();

    /// <inheritdoc />
    public string UnsupportedReason =>
        !OperatingSystem.IsWindows() ? "the host runs on Windows only"
        : RuntimeInformation.OSArchitecture != Architecture.X64 ? "the host needs 64-bit Windows on x64"
        : !OperatingSystem.IsWindowsVersionAtLeast(10, 0, MinimumBuild) ? $"the host needs Windows 10 version 2004 (build {MinimumBuild}) or later"
        : null!;

    /// <inheritdoc />
    public string ExecutablePath => Environment.ProcessPath ?? throw new InvalidOperationException("The path of this executable is not known.");

    /// <inheritdoc />
    public bool ExecutableIsSingleFile => string.IsNullOrEmpty(typeof(WindowsSetupPlatform).Assembly.Location);

    /// <inheritdoc />
    public string ProductVersion => Galnevia.Diagnostics.ProductVersion.Of(Assembly.GetEntryAssembly() ?? typeof(WindowsSetupPlatform).Assembly);

    /// <inheritdoc />
    public string MachineName => Environment.MachineName;

    /// <inheritdoc />
    public string InstallDirectory => SetupLayout.InstallDirectory;

    /// <inheritdoc />
    public DateTimeOffset BootTime => DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <inheritdoc />
    public string HashFile(string path)
    {
        using var file = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(file));
    }

    /// <inheritdoc />
    public void PrepareInstallDirectory() => Directory.CreateDirectory(InstallDirectory);

    /// <inheritdoc />
    public string InstallExecutable(string sourceExecutable)
    {
        var target = Path.Combine(InstallDirectory, SetupLayout.ExecutableName);
        // A sibling first and then the swap, so the service never finds half a program.
        var temporary = target + ".new";
        File.Copy(sourceExecutable, temporary, overwrite: true);
        File.Move(temporary, target, overwrite: true);
        return HashFile(target);
    }

    /// <inheritdoc />
    public IDisposable TryLock()
    {
        // A semaphore rather than a mutex: the run is asynchronous, and a mutex must be released
        // on the thread that took it.
        var claim = new Semaphore(1, 1, LockName);
        if (claim.WaitOne(0))
        {
            return new Claim(claim);
        }

        claim.Dispose();
        return null!;
    }

    /// <inheritdoc />
    public string PrepareDataDirectory(string dataDirectory)
    {
        var path = Path.GetFullPath(dataDirectory);
        DataDirectoryAccess.Apply(path);
        return path;
    }

    /// <inheritdoc />
    public int EndProcessesOf(string executablePath)
    {
        var ended = 0;
        foreach (var process in ProcessesOf(executablePath))
        {
            using (process)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(TimeSpan.FromSeconds(10));
                    ended++;
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // Gone already, or not ours to end.
                }
            }
        }

        return ended;
    }

    /// <inheritdoc />
    public int CountOtherProcessesOf(string executablePath)
    {
        var processes = ProcessesOf(executablePath);
        foreach (var process in processes)
        {
            process.Dispose();
        }

        return processes.Count;
    }

    /// <inheritdoc />
    public int? ReadStoredDisplayWatchdog()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var driver = machine.OpenSubKey(MachineSetup.DisplayDriverKey);
        return driver?.GetValue(MachineSetup.DisplayWatchdogValue) as int?;
    }

    /// <inheritdoc />
    public void RemoveEmptyDisplayDriverSettings()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        MachineSetup.DeleteEmptyKeys(machine, MachineSetup.DisplayDriverKey);
    }

    /// <inheritdoc />
    public StatusDocument ReadStatus(string dataDirectory) => StatusFile.TryRead(dataDirectory, out _)!;

    /// <inheritdoc />
    public void WriteUninstallEntry(string version, string executablePath)
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var entry = machine.CreateSubKey(UninstallKey, writable: true);
        entry.SetValue("DisplayName", "Galnevia", RegistryValueKind.String);
        entry.SetValue("DisplayVersion", version, RegistryValueKind.String);
        entry.SetValue("Publisher", "Galnevia", RegistryValueKind.String);
        entry.SetValue("DisplayIcon", executablePath, RegistryValueKind.String);
        entry.SetValue("InstallLocation", Path.GetDirectoryName(executablePath)!, RegistryValueKind.String);
        entry.SetValue("UninstallString", $"\"{executablePath}\" {SetupArguments.CommandWord} --remove", RegistryValueKind.String);
        entry.SetValue("NoModify", 1, RegistryValueKind.DWord);
        entry.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <inheritdoc />
    public void RemoveUninstallEntry()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        machine.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
    }

    /// <inheritdoc />
    public bool DeleteDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            return false;
        }

        try
        {
            Directory.Delete(path, recursive: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // What is in use, this very program among it, goes at the next restart.
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception inUse) when (inUse is IOException or UnauthorizedAccessException)
                {
                    MoveFileEx(file, null, DelayUntilReboot);
                }
            }

            foreach (var folder in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories).OrderByDescending(folder => folder.Length).Append(path))
            {
                try
                {
                    Directory.Delete(folder);
                }
                catch (Exception inUse) when (inUse is IOException or UnauthorizedAccessException)
                {
                    MoveFileEx(folder, null, DelayUntilReboot);
                }
            }

            return true;
        }
    }

    /// <inheritdoc />
    public Task DelayAsync(TimeSpan time, CancellationToken cancellationToken) => Task.Delay(time, cancellationToken);

    /// <summary>The app starts in the tray when the user who ran the setup signs in.</summary>
    public void WriteStartAtSignIn(string executablePath)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        run.SetValue(RunValue, $"\"{executablePath}\" --tray", RegistryValueKind.String);
    }

    /// <summary>Takes the start at sign-in away.</summary>
    public void RemoveStartAtSignIn()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        run?.DeleteValue(RunValue, throwOnMissingValue: false);
    }

    /// <summary>The processes, other than this one, that run off the executable.</summary>
    private static List<Process> ProcessesOf(string executablePath)
    {
        var own = Environment.ProcessId;
        var found = new List<Process>();
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath)))
        {
            string? path;
            try
            {
                path = process.Id == own ? null : process.MainModule?.FileName;
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                path = null;
            }

            if (path is not null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(executablePath), StringComparison.OrdinalIgnoreCase))
            {
                found.Add(process);
            }
            else
            {
                process.Dispose();
            }
        }

        return found;
    }

    private sealed class Claim(Semaphore semaphore) : IDisposable
    {
        public void Dispose()
        {
            semaphore.Release();
            semaphore.Dispose();
        }
    }

    [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool MoveFileEx(string existingFileName, string? newFileName, int flags);
}
