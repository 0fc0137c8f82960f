/*
 * Holds what the program's command line needs outside the parsing itself: the reference texts
 * printed for the supervisor's commands and for the launch modes, the names of the two variables
 * that carry a password or an enrolment code, and the default data directory under the
 * machine-wide application data folder. Quote and Append build the line the service is registered
 * with, quoting each piece only as far as the Windows splitting rules need so that it is read back
 * as the same list of words. LaunchModes.Select decides how the program starts from its first
 * argument alone and leaves the rest of the line to the chosen mode.
 */
using System.Text;

namespace Galnevia.Host.Service.Cli;

/// <summary>The parsed command line of the service: the command it asks for, or why it was not understood.</summary>
/// <param name="Command">The work, or null when the line could not be understood.</param>
/// <param name="Error">The sentence that says what was not understood, or null when it was understood.</param>
public sealed record CommandLineResult(ServiceCommand Command, string Error);

/// <summary>
/// The single copy of the supervisor's command line: its reference, its default data directory,
/// and how the service command is written so that Windows reads it back as the words that made it.
/// </summary>
public static class CommandLine
{
    /// <summary>One variable, instead of the command line, for a password: the service installed with the password in its own line would tell it to every process of the machine.</summary>
    public const string PasswordVariable = "GALNEVIA_PASSWORD";

    /// <summary>One variable, instead of the command line, for a code that the operator was given to type: a code is as private as a password is, and the same list would tell it.</summary>
    public const string EnrollCodeVariable = "GALNEVIA_ENROLL_CODE";

    /// <summary>The reference of the supervisor's commands and their options.</summary>
    public const string Usage = """
        Galnevia.Host.Service <command> [options]

          enroll     --server <url> --user <name> [--name <device name>] [--password-file <path>]
                     --server <url> --code <code|-> [--name <device name>]
                     Makes this PC a device of the account.
                     With --user, on a server that keeps accounts of its own: the password is read from
                     the file (its first line) or from the environment variable GALNEVIA_PASSWORD.
                     With --code, on any server: a one-time code that a signed-in person asked the server for.
                     --code - reads it from the standard input; with neither --user nor --code the environment
                     variable GALNEVIA_ENROLL_CODE is used. That way the code need not be on a command line.
                     A PC that is enrolled already gets a new device and its configuration is replaced;
                     the old device stays on the account until it is removed there.
          install    [--start]   Registers the Windows service GalneviaHost (LocalSystem, automatic start).
          uninstall              Stops and removes the service. The data directory is kept.
          run                    Runs the supervisor: as the service, or in a console for debugging.
          status                 Prints what the service last reported.
          trust list             Shows the trusted accounts and the accounts that asked or connected to this PC.
          trust add <row | account key prefix> --scope device|account [--client <client key prefix>] [--windows-user <name>] [--yes]
                                 Trusts a device that asked or connected, or its whole account. The Windows user defaults to the console user.
          trust remove <row | account key prefix> [--scope device|account] [--client <client key prefix>] [--yes]
                                 By key, give the scope and, for a device, its client key prefix. An account key prefix needs at least eight characters.
                                 With --yes, give an account key prefix for either command.
          pairs list             Shows the pairs of the accounts of Windows of this PC with accounts of Galnevia that own it:
                                 while one counts, its account of Galnevia opens that account of Windows without its password.
          pairs remove <key>:<end of SID> [--yes]
                                 Removes one pair, named as pairs list shows it: the start of the account key and the end of the SID.

          --data <dir>           Data directory for any command (default: C:\ProgramData\Galnevia).
        """;

    /// <summary>Where the service keeps what it knows when no other directory is named: the usual folder for what a service needs to start.</summary>
    public static string DefaultDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Galnevia");

    /// <summary>
    /// The command line to register the service under: the program always in quotation marks, and
    /// each argument in quotation marks where needed, because a space in a name or a path must not
    /// split it into arguments of its own.
    /// </summary>
    public static string Quote(string executable, IReadOnlyList<string> arguments)
    {
        // The builder is filled in order, program first, so the registered line reads as the
        // executable followed by its arguments.
        StringBuilder built = new();
        // The program is quoted even without spaces, so a path such as C:\Program
        // Files\Galnevia\Galnevia.exe is never read as the program C:\Program with further
        // arguments.
        Append(built, executable, always: true);
        foreach (string argument in arguments)
        {
            // One space separates arguments; an argument with its own spaces is kept whole by the
            // quotation marks Append adds.
            built.Append(' ');
            Append(built, argument, always: false);
        }

        return built.ToString();
    }

    /// <summary>Appends one argument in the rules the Windows command line API shares, keeping the backslashes of a path as they are.</summary>
    private static void Append(StringBuilder builder, string argument, bool always)
    {
        // An empty argument falls through to be written as a pair of quotation marks, because
        // written bare it would leave nothing between the spaces and the argument would vanish
        // when the line is split again.
        if (!always && argument.Length > 0 && argument.AsSpan().IndexOfAny(' ', '\t', '"') < 0)
        {
            // With no space, tab or quotation mark there is nothing to split or escape, so
            // backslashes such as those in C:\ProgramData\Galnevia stay exactly as they are.
            builder.Append(argument);
            return;
        }

        // From here the argument is wrapped in quotation marks, and every inner quotation mark and
        // every backslash run in front of one has to be escaped.
        builder.Append('"');
        int backslashes = 0;
        foreach (char character in argument)
        {
            // A backslash is held back until the next character shows whether the run comes before
            // a quotation mark.
            if (character == '\\')
            {
                // They are counted, because only those that end up right before a quotation mark are doubled.
                backslashes++;
                continue;
            }

            // Before a quotation mark a backslash says that the mark is no end, and itself must be said too.
            builder.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
            // The count restarts after each written character, so only the run directly in front
            // of a character is ever doubled.
            backslashes = 0;
            builder.Append(character);
        }

        // A run at the end sits right before the closing quotation mark, so it is doubled: C:\dir\
        // becomes "C:\dir\\", and without this the last backslash would turn the closing mark into
        // a literal one.
        builder.Append('\\', backslashes * 2);
        builder.Append('"');
    }

    /// <summary>
    /// Reads the supervisor's command line into the command it asks for, or the sentence that says
    /// what was not understood. <paramref name="variableLookup"/> answers for the environment, so
    /// that 'enroll' without --user and --code can take the code from GALNEVIA_ENROLL_CODE.
    /// </summary>
    public static CommandLineResult Parse(IReadOnlyList<string> args, Func<string, string> variableLookup)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(variableLookup);
        if (args.Count == 0)
        {
            return Fail("No command was given.");
        }

        // The words that are not options, in order, and the options with their values.
        var words = new List<string>();
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var switches = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < args.Count; index++)
        {
            var argument = args[index];
            if (argument is "--help" or "-h" or "-?" or "/?" || (index == 0 && argument == "help"))
            {
                return Ok(new HelpCommand());
            }

            if (ValueOptions.Contains(argument, StringComparer.Ordinal))
            {
                if (TakeValue(args, ref index, values) is { } error)
                {
                    return Fail(error);
                }
            }
            else if (argument is "--yes" or "--start")
            {
                switches.Add(argument);
            }
            else if (argument.StartsWith("--", StringComparison.Ordinal))
            {
                return Fail($"Unknown option '{argument}'.");
            }
            else
            {
                words.Add(argument);
            }
        }

        var command = words.Count == 0 ? string.Empty : words[0];
        var data = values.GetValueOrDefault("--data") ?? DefaultDataDirectory;
        string? Value(string option) => values.GetValueOrDefault(option);

        // Each command names the options it takes; any other option given is a mistake.
        string[] allowed = command switch
        {
            "enroll" => ["--data", "--server", "--user", "--name", "--password-file", "--code"],
            "install" => ["--data", "--start"],
            "uninstall" or "run" or "status" => ["--data"],
            "trust" => ["--data", "--scope", "--client", "--windows-user", "--yes"],
            "pairs" => ["--data", "--yes"],
            _ => [],
        };
        if (allowed.Length == 0)
        {
            return Fail(command.Length == 0 ? "No command was given." : $"Unknown command '{command}'.");
        }

        if (values.Keys.Concat(switches).FirstOrDefault(option => !allowed.Contains(option)) is { } stray)
        {
            return Fail($"The option {stray} does not go with {command}.");
        }

        // Commands without a further word.
        if (command is not ("trust" or "pairs") && words.Count > 1)
        {
            return Fail($"Unexpected argument '{words[1]}'.");
        }

        switch (command)
        {
            case "enroll":
                if (Value("--server") is not { } server)
                {
                    return Fail("enroll needs --server <url>.");
                }

                if (Value("--user") is { } user)
                {
                    return Value("--code") is not null
                        ? Fail("enroll takes --user or --code, not both.")
                        : Ok(new EnrollCommand(data, server, user, Value("--name"), Value("--password-file")));
                }

                if (Value("--password-file") is not null)
                {
                    return Fail("--password-file goes with --user.");
                }

                if (Value("--code") is { } code)
                {
                    return Ok(code == "-"
                        ? new EnrollWithCodeCommand(data, server, Value("--name"), EnrollCodeSource.StandardInput, null)
                        : new EnrollWithCodeCommand(data, server, Value("--name"), EnrollCodeSource.Argument, code));
                }

                return string.IsNullOrWhiteSpace(variableLookup(EnrollCodeVariable))
                    ? Fail($"enroll needs --user <name> or --code <code|->, or the environment variable {EnrollCodeVariable}.")
                    : Ok(new EnrollWithCodeCommand(data, server, Value("--name"), EnrollCodeSource.Environment, null));

            case "install":
                return Ok(new InstallCommand(data, switches.Contains("--start")));
            case "uninstall":
                return Ok(new UninstallCommand(data));
            case "run":
                return Ok(new RunCommand(data));
            case "status":
                return Ok(new StatusCommand(data));

            case "trust":
            {
                if (Value("--scope") is { } scope && scope is not ("device" or "account"))
                {
                    return Fail("--scope is device or account.");
                }

                var sub = words.Count > 1 ? words[1] : "list";
                var selection = words.Count > 2 ? words[2] : null;
                if (words.Count > 3)
                {
                    return Fail($"Unexpected argument '{words[3]}'.");
                }

                switch (sub)
                {
                    case "list":
                        return selection is not null || values.Keys.Any(option => option != "--data") || switches.Count > 0
                            ? Fail("trust list takes no further argument.")
                            : Ok(new TrustListCommand(data));
                    case "add":
                        return selection is null
                            ? Fail("trust add needs a row or an account key prefix.")
                            : Ok(new TrustAddCommand(data, selection, Value("--scope"), Value("--client"), Value("--windows-user"), switches.Contains("--yes")));
                    case "remove":
                        return selection is null
                            ? Fail("trust remove needs a row or an account key prefix.")
                            : Value("--windows-user") is not null
                                ? Fail("The option --windows-user does not go with trust remove.")
                                : Ok(new TrustRemoveCommand(data, selection, Value("--scope"), Value("--client"), switches.Contains("--yes")));
                    default:
                        return Fail($"Unknown trust command '{sub}'.");
                }
            }

            default:
            {
                var sub = words.Count > 1 ? words[1] : null;
                switch (sub)
                {
                    case "list" when words.Count == 2 && switches.Count == 0:
                        return Ok(new PairsListCommand(data));
                    case "list":
                        return Fail("pairs list takes no further argument.");
                    case "remove" when words.Count == 3:
                        return Ok(new PairsRemoveCommand(data, words[2], switches.Contains("--yes")));
                    case "remove":
                        return Fail("pairs remove needs one pair: <key>:<end of SID>.");
                    case null:
                        return Fail("pairs needs list or remove.");
                    default:
                        return Fail($"Unknown pairs command '{sub}'.");
                }
            }
        }
    }

    /// <summary>
    /// Takes the option at <paramref name="index"/> with the word after it as its value, and moves
    /// <paramref name="index"/> onto that word; why it cannot, or null. The manual setup reads its
    /// options the same way.
    /// </summary>
    internal static string? TakeValue(IReadOnlyList<string> args, ref int index, Dictionary<string, string> values)
    {
        var option = args[index];
        // "-" is a value ("--code -" reads the standard input); any other word that starts with
        // "--" is the next option, so this one was left without its value.
        if (index + 1 >= args.Count || args[index + 1].StartsWith("--", StringComparison.Ordinal))
        {
            return $"The option {option} needs a value.";
        }

        return values.TryAdd(option, args[++index]) ? null : $"The option {option} is given twice.";
    }

    /// <summary>The result of a line that was understood.</summary>
    private static CommandLineResult Ok(ServiceCommand command) => new(command, null);

    /// <summary>The result of a line that was not understood, with the reason.</summary>
    private static CommandLineResult Fail(string error) => new(null, error);

    /// <summary>The options that are followed by a value.</summary>
    private static readonly string[] ValueOptions =
    [
        "--data", "--server", "--user", "--name", "--password-file", "--code",
        "--windows-user", "--scope", "--client",
    ];
}

/// <summary>
/// How the first argument of the program's line picks the mode it starts in, and the command
/// reference of those modes.
/// </summary>
public static class LaunchModes
{
    /// <summary>The command the keyboard layouts are dumped under, in tables and JSON.</summary>
    public const string KeyboardDumpCommand = "keyboard-dump";

    /// <summary>The words of dumping the keyboard layouts.</summary>
    public const string KeyboardDumpUsage =
        "Galnevia keyboard-dump --out <dir>  Writes the loaded keyboard layouts to layout tables and JSON.";

    /// <summary>The command reference of the program's modes.</summary>
    public const string Usage = """
        Galnevia                          The application: sign in, see the devices, connect.
        Galnevia setup [--remove]         Prepares this PC for remote access, or takes that away again.
        Galnevia <host command>           enroll, install, uninstall, run, status, trust, pairs.
                                         'Galnevia <host command> --help' lists their options.
        Galnevia streamer ...             Started by the service only.
        Galnevia --snapshot <file> [--machine]  Writes what this desktop (and with --machine this PC) looks like into the file.
        Galnevia --watch <process> ...    Started by the window only: watches it from outside.
        Galnevia keyboard-dump --out <dir>  Writes the loaded keyboard layouts to layout tables and JSON.
        """;

    /// <summary>What the line is: decided from the first argument alone.</summary>
    public static LaunchMode Select(IReadOnlyList<string> args)
    {
        // A null list throws instead of being taken for the application's own mode.
        ArgumentNullException.ThrowIfNull(args);
        // With no arguments at all the program starts as the application.
        if (args.Count == 0)
            return LaunchMode.Windows;

        // Only the first word picks the mode; every later word is left to that mode's own
        // handling.
        string first = args[0];
        if (first == "streamer")
            return LaunchMode.Streamer;
        // The three setup words share one mode, so telling them apart is left to that mode.
        if (first is "setup" or "setup-worker" or "setup-cable")
            return LaunchMode.Setup;
        if (first == "--snapshot")
            return LaunchMode.Snapshot;
        if (first == "--watch")
            return LaunchMode.Watch;
        // keyboard-dump is not among the host commands, so it gets a mode of its own.
        if (first == KeyboardDumpCommand)
            return LaunchMode.KeyboardDump;
        // The comparison is ordinal and so case-sensitive: Enroll or STATUS is not a host command
        // and ends in the application's mode.
        if (HostCommands.Contains(first, StringComparer.Ordinal))
            return LaunchMode.HostCommand;
        // Any first word that is neither a help spelling nor known, a mistyped command included,
        // starts the application rather than failing.
        return first is "help" or "--help" or "-h" or "-?" or "/?" ? LaunchMode.Help : LaunchMode.Windows;
    }

    /// <summary>The supervisor's commands, which start the program as a host command.</summary>
    public static IReadOnlyList<string> HostCommands { get; } = ["enroll", "install", "uninstall", "run", "status", "trust", "pairs"];
}
