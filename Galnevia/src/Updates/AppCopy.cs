/*
 * Keeps in one place the per-user copy folder, its file names and two checks on files. The folder
 * comes from an environment override or the local application data. SamePath compares fully
 * resolved paths ignoring case; a null on either side, even on both, never counts as the same.
 * IsRunning probes a file by opening it exclusively.
 */
namespace Galnevia.Client.Updates;

/// <summary>
/// Where the application data keeps the copy of Galnevia that is run, what that copy is called, and whether a file
/// is the same as another or in use. Shared so no two callers spell the path differently.
/// </summary>
internal static class AppCopy
{
    /// <summary>The folder, inside the local application data's Galnevia folder, where the copy lives (<see cref="Directory"/>).</summary>
    public const string FolderName = "app";

    /// <summary>The copy that the one before it was stepped away with.</summary>
    public const string OldName = "Galnevia.old.exe";

    /// <summary>The name of the log of starts and hand-overs.</summary>
    public const string LogName = "update.log";

    /// <summary>
    /// Set on the environment of a copy this one started instead of itself, so that copy runs the file it was named
    /// and does not hand over again.
    /// </summary>
    public const string HandedOverVariable = "GALNEVIA_HANDED_OVER";

    /// <summary>
    /// Overrides <see cref="Directory"/> -- for testing, and for a PC whose application data is not writable.
    /// </summary>
    public const string DirectoryVariable = "GALNEVIA_APP_DIR";

    /// <summary>
    /// The folder the copy lives in: <c>%LOCALAPPDATA%\Galnevia\app</c>, unless <see cref="DirectoryVariable"/> names
    /// another. The copy is put there with no administrator rights, for the current user only.
    /// </summary>
    public static string Directory
    {
        get
        {
            var overridden = System.Environment.GetEnvironmentVariable(DirectoryVariable);
            if (!string.IsNullOrEmpty(overridden))
            {
                // An empty value counts as unset. Any other value is made absolute against the
                // current working directory, so a relative value such as app2 resolves there.
                return Path.GetFullPath(overridden);
            }

            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "Galnevia", FolderName);
        }
    }

    /// <summary>The copy that a start can run: <c>Galnevia.exe</c> in <see cref="Directory"/>.</summary>
    public static string Executable => Path.Combine(Directory, "Galnevia.exe");

    /// <summary>Whether two paths name the same file (case aside, with relative paths resolved against the working directory).</summary>
    public static bool SamePath(string? a, string? b) =>
        a != null && b != null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether something has the file open: opening it for writing with no sharing fails then. A missing file is
    /// not running.
    /// </summary>
    public static bool IsRunning(string path)
    {
        try
        {
            // Opening for read and write with no sharing fails while any process has the file
            // open, a running executable included.
            using var probe = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Any other IO or access failure also counts as running, so a file that cannot be
            // opened exclusively for another reason, such as denied access, is reported as in use.
            return true;
        }
    }
}
