/*
 * Works out the per-user folders for the client's state, logs, diagnostics and cache on Windows,
 * Apple systems and other Unix systems. For maps a set of rules and a root onto those folders
 * without reading the live OS, and Current feeds it the root of the machine it runs on each time a
 * folder is asked for. CreateDirectory makes folders readable only by their owner wherever Unix
 * modes apply.
 */
namespace Galnevia.Client.Core;

// Which folder each kind of client file lives in
//
// One folder of the program's own under a per-user root: the application-data
// folder on Windows and Unix, and the home folder's Library on Apple systems.
public static class ClientPaths
{
    // The per-user folder, created the first time anything is stored there
    public const string FolderName = "Galnevia";

    // The subfolder for log files
    public const string LogsFolderName = "logs";

    // The subfolder for diagnostics
    public const string DiagnosticsFolderName = "diagnostics";

    // The subfolder for replaceable files
    public const string CacheFolderName = "cache";

    // The subfolder of the cache for downloaded updates
    public const string UpdatesFolderName = "updates";

#pragma warning disable CA1416 // Only reached on Unix; see CreateDirectory below.
    /// <summary>
    /// Read, write and execute for the owner and nothing for group or others, which is mode 0700.
    /// </summary>
    private const UnixFileMode OwnerOnly
        = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
#pragma warning restore CA1416

    // The directory where client state should be kept for the current OS.
    public static string StateDirectory => Current.State;

    // The directory where client logs should be kept for the current OS.
    public static string LogsDirectory => Current.Logs;

    // The directory where diagnostics should be kept for the current OS.
    public static string DiagnosticsDirectory => Current.Diagnostics;

    // The directory where replaceable client files should be kept for the current OS.
    public static string CacheDirectory => Current.Caches;

    // The updates subfolder of the cache
    public static string UpdatesDirectory => Path.Join(CacheDirectory, UpdatesFolderName);

    // Where this OS keeps the client state tree, for inline help text.
    public static string StateDirectoryHint => CurrentRules switch
    {
        ClientPathRules.Windows => "%APPDATA%\\Galnevia",
        ClientPathRules.Apple => "~/Library/Application Support/Galnevia",
        _ => "~/.config/Galnevia"
    };

    // The rule set of the live OS; For takes the rules and the root apart from
    // it, so every OS shape can be computed on any machine.
    internal static ClientPathRules CurrentRules => OperatingSystem.IsWindows()
        ? ClientPathRules.Windows
        : OperatingSystem.IsMacOS() || OperatingSystem.IsIOS()
            ? ClientPathRules.Apple
            : ClientPathRules.Unix;

    // Evaluated per access, so a redirected home or application-data folder is
    // always followed.
    private static ClientFolders Current => CurrentRules switch
    {
        ClientPathRules.Apple => For(ClientPathRules.Apple,
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile)),
        var rules => For(rules,
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData))
    };

    // Creates a folder; on Unix with mode 0700, for the owner only
    public static DirectoryInfo CreateDirectory(string path)
    {
        // Rejects a null or empty path before any OS-specific branch runs.
        ArgumentException.ThrowIfNullOrEmpty(path);

        // Windows has no Unix modes, so it takes the plain overload.
        if (OperatingSystem.IsWindows())
            return Directory.CreateDirectory(path);
#pragma warning disable CA1416 // Guarded by the runtime OS check above, so this overload is only reached on Unix.
        // The mode is applied only to folders this call creates.
        return Directory.CreateDirectory(path, OwnerOnly);
#pragma warning restore CA1416
    }

    // The folders a root resolves to, kept independent of the live OS
    //
    // root is the user profile on Apple systems and the application-data
    // folder elsewhere.
    internal static ClientFolders For(ClientPathRules rules, string root)
    {
        // An empty root is allowed, and UnixPath then starts from the first part alone.
        ArgumentNullException.ThrowIfNull(root);

        switch (rules)
        {
            case ClientPathRules.Windows:
            {
                // All four Windows folders sit inside one Galnevia folder under the root.
                var state = Path.Combine(root, FolderName);

                return new ClientFolders
                {
                    State = state,
                    Logs = Path.Combine(state, LogsFolderName),
                    Diagnostics = Path.Combine(state, DiagnosticsFolderName),
                    Caches = Path.Combine(state, CacheFolderName)
                };
            }

            // Apple keeps user data below ~/Library: Application Support for the
            // user's files, Logs for logs, and Caches for replaceable files.
            case ClientPathRules.Apple:
            {
                // Diagnostics stay under the state folder, while logs and caches go to their own
                // Library subfolders.
                var state = UnixPath(root, "Library", "Application Support", FolderName);
                return new ClientFolders
                {
                    State = state,
                    Logs = UnixPath(root, "Library", "Logs", FolderName),
                    Diagnostics = UnixPath(state, DiagnosticsFolderName),
                    Caches = UnixPath(root, "Library", "Caches", FolderName)
                };
            }

            // Covers Unix and every other OS that is neither Windows nor an Apple system.
            default:
            {
                // With an application-data root such as /home/u/.config, state is
                // /home/u/.config/Galnevia and the other three folders sit inside it.
                var state = UnixPath(root, FolderName);

                return new ClientFolders
                {
                    State = state,
                    Logs = UnixPath(state, LogsFolderName),
                    Diagnostics = UnixPath(state, DiagnosticsFolderName),
                    Caches = UnixPath(state, CacheFolderName)
                };
            }
        }
    }

    // A path on a Unix-style filesystem, which is what this is for
    //
    // Path.Combine would use the separator of the OS it runs on, and the paths
    // written here are the ones Unix actually uses.
    private static string UnixPath(string root, params ReadOnlySpan<string> parts)
    {
        // Parts are joined left to right with exactly one slash between them.
        var path = root;
        foreach (var part in parts)
            path = path.Length == 0 ? part : path.EndsWith('/') ? path + part : path + "/" + part;
        // For root "/" and part "Galnevia" the root already ends in a slash, so the result is
        // "/Galnevia" and not "//Galnevia".
        return path;
    }
}

// The folders a client writes into, one for each kind of file
internal readonly record struct ClientFolders(string State, string Logs, string Diagnostics, string Caches);
