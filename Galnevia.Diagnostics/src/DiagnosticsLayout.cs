/*
 * Holds in one place the folder and file names telemetry uses under a state directory, and builds
 * their full paths. Everything except the dumps folder lives inside the diagnostics folder; dumps
 * sits directly under the state directory, beside it. The helpers only combine paths and never
 * create or check anything, so writers such as FatalMarks.Note create the parent directory
 * themselves.
 */
using System.IO;

namespace Galnevia.Diagnostics;

/// <summary>Where telemetry lives under the state directory, in one place.</summary>
/// <remarks>
/// Every process that reports shares these names rather than defaulting its own, so two folders can't agree only by
/// accident.
/// </remarks>
public static class DiagnosticsLayout
{
    /// <summary>Under the state directory, beside the logs.</summary>
    public const string FolderName = "diagnostics";

    /// <summary>The durable buffer of reports waiting to be sent.</summary>
    public const string OutboxFolderName = "outbox";

    /// <summary>The dump files, beside the logs.</summary>
    public const string DumpsFolderName = "dumps";

    /// <summary>The small state file about this machine's environment.</summary>
    public const string EnvironmentStateFileName = "environment.txt";

    /// <summary>The state file about the dumps.</summary>
    public const string DumpsStateFileName = "dumps.txt";

    /// <summary>The fatal witness ledger: one UTC instant per handled fatal <em>child</em> exit (see
    /// <see cref="FatalMarks"/>). Pruned on rewrite.</summary>
    public const string FatalMarksStateFileName = "fatal.txt";

    /// <summary>The state file of the macOS crash reports.</summary>
    public const string MacCrashesStateFileName = "mac-crashes.txt";

    public static string Folder(string stateDirectory) => Path.Combine(stateDirectory, FolderName);

    /// <summary>
    /// For state directory S this is S/diagnostics/fatal.txt, the file FatalMarks reads and
    /// rewrites.
    /// </summary>
    public static string FatalMarksState(string stateDirectory) => Path.Combine(stateDirectory, FolderName, FatalMarksStateFileName);

    public static string MacCrashesState(string stateDirectory) => Path.Combine(stateDirectory, FolderName, MacCrashesStateFileName);

    public static string Outbox(string stateDirectory) => Path.Combine(stateDirectory, FolderName, OutboxFolderName);

    /// <summary>
    /// No FolderName segment here: for state directory S this gives S/dumps, not
    /// S/diagnostics/dumps.
    /// </summary>
    public static string Dumps(string stateDirectory) => Path.Combine(stateDirectory, DumpsFolderName);

    public static string EnvironmentState(string stateDirectory) => Path.Combine(stateDirectory, FolderName, EnvironmentStateFileName);

    public static string DumpsState(string stateDirectory) => Path.Combine(stateDirectory, FolderName, DumpsStateFileName);
}
