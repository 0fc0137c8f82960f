using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Setup;

/// <summary>
/// What the setup machine needs from the machine it is changing, and nothing more.
/// </summary>
public interface ISetupPlatform
{
    /// <summary>True where this process runs elevated.</summary>
    bool IsElevated { get; }

    /// <summary>The reason this machine cannot be made to run the product at all, or null where it can.</summary>
    string UnsupportedReason { get; }

    /// <summary>This process's own executable.</summary>
    string ExecutablePath { get; }

    /// <summary>True where the product was published as a single file.</summary>
    bool ExecutableIsSingleFile { get; }

    /// <summary>The version this build says it is.</summary>
    string ProductVersion { get; }

    /// <summary>This machine's name.</summary>
    string MachineName { get; }

    /// <summary>The folder this build is installed at.</summary>
    string InstallDirectory { get; }

    /// <summary>When this machine last started.</summary>
    System.DateTimeOffset BootTime { get; }

    /// <summary>The SHA-256 of a file.</summary>
    string HashFile(string path);

    /// <summary>Makes the folder the executable is installed to ready.</summary>
    void PrepareInstallDirectory();

    /// <summary>Copies this process's own executable into the install folder and returns its SHA-256.</summary>
    string InstallExecutable(string sourceExecutable);

    /// <summary>Takes setup's single-instance claim, or returns null where another setup process
    /// holds it.</summary>
    System.IDisposable TryLock();

    /// <summary>Prepares the data folder and returns the path to keep writing under.</summary>
    string PrepareDataDirectory(string dataDirectory);

    /// <summary>Ends the processes running off <paramref name="executablePath"/> and returns how
    /// many were.</summary>
    int EndProcessesOf(string executablePath);

    /// <summary>How many processes other than this one are still running off
    /// <paramref name="executablePath"/>.</summary>
    int CountOtherProcessesOf(string executablePath);

    /// <summary>The stored display watchdog value, or null where there is none.</summary>
    int? ReadStoredDisplayWatchdog();

    /// <summary>Removes display driver settings that were left empty.</summary>
    void RemoveEmptyDisplayDriverSettings();

    /// <summary>The final status document, or null where it is missing or cannot be read.</summary>
    StatusDocument ReadStatus(string dataDirectory);

    /// <summary>Adds the entry the Apps and features page reads from.</summary>
    void WriteUninstallEntry(string version, string executablePath);

    /// <summary>Removes that entry.</summary>
    void RemoveUninstallEntry();

    /// <summary>Deletes a folder and everything in it; returns whether anything was deleted.</summary>
    bool DeleteDirectory(string path);

    /// <summary>Waits for the given time, or until cancelled.</summary>
    System.Threading.Tasks.Task DelayAsync(System.TimeSpan time, System.Threading.CancellationToken cancellationToken);

    /// <summary>
    /// Makes the app start at the current user's sign-in. Does nothing unless an implementation
    /// provides it.
    /// </summary>
    public void WriteStartAtSignIn(string executablePath)
    {
    }

    /// <summary>Removes the current user's startup item. Does nothing unless an implementation
    /// provides it.</summary>
    public void RemoveStartAtSignIn()
    {
    }
}
