/*
 * Holds the parsed options of the manual setup as a record and turns them back into arguments for
 * the elevated copy. SetupCommand is what the selector and the console read. SetupArgumentsResult
 * carries either a command or the reason none could be read, so a caller has one of the two.
 * ForWorker rebuilds an argument list that starts with the worker word, so the raised copy takes
 * the worker path with the same removal, server, name, relink and data directory. ValueOptions and
 * Switches separate the words that take the next argument as their value from those that stand
 * alone.
 */
using System;
using System.Collections.Generic;
using Galnevia.Host.Service.Setup;

namespace Galnevia.Host.Service.Setup;

/// <summary>
/// What the arguments say: the options of the manual setup. Neutral of the operating system and
/// of composition - the selector and the console see both.
/// </summary>
/// <param name="Worker"><c>true</c> for the hidden word under which the setup runs with elevation.</param>
/// <param name="Remove">Take the installation away.</param>
/// <param name="Server">The server to reach instead of the default, or <c>null</c>.</param>
/// <param name="DeviceName">The device name to report, or <c>null</c> for the name of the PC.</param>
/// <param name="CodeSource">Where the link code comes from.</param>
/// <param name="Code">The code itself when the code comes with the arguments.</param>
/// <param name="EnrollAgain">Link the PC anew even though a link is saved.</param>
/// <param name="DataDirectory">The data directory of the service.</param>
/// <param name="Json">Write progress as one JSON object per line.</param>
/// <param name="PipeName">The named pipe on which a window that started the setup listens.</param>
/// <param name="Relaunched">This process runs elevated only because it started the prepared copy itself.</param>
public sealed record SetupCommand(
    bool Worker,
    bool Remove,
    string? Server,
    string? DeviceName,
    SetupCodeSource CodeSource,
    string? Code,
    bool EnrollAgain,
    string DataDirectory,
    bool Json,
    string? PipeName,
    bool Relaunched)
{
    /// <summary>The command as text, without the code.</summary>
    /// <returns>The main options of the command.</returns>
    public override string ToString() =>
        $"{nameof(SetupCommand)} {{ Worker = {Worker}, Remove = {Remove}, Server = {Server}, DeviceName = {DeviceName}, CodeSource = {CodeSource}, DataDirectory = {DataDirectory} }}";
}

/// <summary>What the arguments were worth: a command, or why none could be read.</summary>
/// <param name="Command">The command when the arguments could be read.</param>
/// <param name="Error">Why nothing is to be done when the arguments could not be read.</param>
public sealed record SetupArgumentsResult(SetupCommand? Command, string? Error);

/// <summary>
/// Reads the arguments after the command word and writes those for the elevated copy.
/// </summary>
public static class SetupArguments
{
    /// <summary>The command word after which options follow.</summary>
    public const string CommandWord = "setup";

    /// <summary>The hidden word under which the setup runs when it elevates itself.</summary>
    public const string WorkerWord = "setup-worker";

    /// <summary>The help text of the command word, as printed at the end of the terminal help.</summary>
    public const string Usage =
        """
        Galnevia setup [--server <url>] [--code <code|->] [--name <device name>] [--enroll-again]
            Prepares this PC for remote access: a copy of Galnevia in its protected folder, the virtual display
            driver, the Windows service, and the link of the PC to an account of the server. Needs administrator
            rights (it asks Windows for them when it has none). Safe to run again: it repairs and updates.
            The link needs a one-time code that a signed-in person asked the server for: --code - reads it from
            the standard input, without --code the environment variable GALNEVIA_ENROLL_CODE is used. Without a
            code everything else is prepared and the link is left for later.
        Galnevia setup --remove
            Takes away what the setup added: the service, the driver and its certificate (when the setup put
            them there), the data of the service, the copy of Galnevia.

          --data <dir>    Data directory of the service (default: C:\ProgramData\Galnevia).
          --json          One JSON object per line instead of sentences.
        """;

    /// <summary>The options that require a value (the value follows in the next argument).</summary>
    private static readonly string[] ValueOptions =
    [
        "--server",
        "--code",
        "--name",
        "--data",
        "--pipe"
    ];

    /// <summary>The switches without a value; the hidden <c>--relaunched</c> among them.</summary>
    private static readonly string[] Switches =
    [
        "--remove",
        "--enroll-again",
        "--json",
        "--relaunched"
    ];

    /// <summary>
    /// The arguments for the copy that the elevation prompt starts: the worker word and the options
    /// carried over. The same copy and the same call for every supplier of elevation.
    /// </summary>
    /// <param name="command">The command of the process that could not get the rights itself.</param>
    /// <returns>The arguments of the copy, in order.</returns>
    public static IReadOnlyList<string> ForWorker(SetupCommand command)
    {
        // A null command has nothing to carry over, so it throws ArgumentNullException before any
        // list is built.
        ArgumentNullException.ThrowIfNull(command);
        // The worker word always comes first so the started copy reads the rest as worker options.
        // After it the list holds only removal, server, name, relink and data directory, in that
        // order. The code, the JSON switch, the pipe name and --relaunched are not in it. Example:
        // Server "srv", EnrollAgain true, DataDirectory "D:\fv" and the rest unset give
        // setup-worker, --server, srv, --enroll-again, --data, D:\fv.
        var list = new List<string> { WorkerWord };
        if (command.Remove)
        {
            list.Add("--remove");
        }
        // Server and name each go over as two entries, the option and then its value, and only
        // when they are set.
        if (command.Server is not null)
        {
            list.Add("--server"); list.Add(command.Server);
        }
        if (command.DeviceName is not null)
        {
            list.Add("--name"); list.Add(command.DeviceName);
        }
        if (command.EnrollAgain)
        {
            list.Add("--enroll-again");
        }
        // The data directory is a non-nullable string, so --data and its value close every list,
        // even when the directory is the default one.
        list.Add("--data"); list.Add(command.DataDirectory);
        return list;
    }

    /// <summary>
    /// Reads the line that starts with <see cref="CommandWord"/> or <see cref="WorkerWord"/>. The
    /// code comes from <c>--code</c> (<c>-</c> for the standard input), from the window's pipe, or
    /// else from the environment variable, which the console reads when the code is asked for.
    /// </summary>
    /// <param name="args">The whole line, the command word first.</param>
    /// <returns>The command, or why the line could not be read.</returns>
    public static SetupArgumentsResult Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        if (args.Count == 0 || args[0] is not (CommandWord or WorkerWord))
        {
            return Fail("The setup starts with 'setup'.");
        }

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var switches = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 1; index < args.Count; index++)
        {
            var argument = args[index];
            if (Array.IndexOf(ValueOptions, argument) >= 0)
            {
                if (Cli.CommandLine.TakeValue(args, ref index, values) is { } error)
                {
                    return Fail(error);
                }
            }
            else if (Array.IndexOf(Switches, argument) >= 0)
            {
                switches.Add(argument);
            }
            else
            {
                return Fail(argument.StartsWith("--", StringComparison.Ordinal)
                    ? $"Unknown option '{argument}'."
                    : $"Unexpected argument '{argument}'.");
            }
        }

        var remove = switches.Contains("--remove");
        if (remove && values.Keys.FirstOrDefault(option => option is "--server" or "--code" or "--name") is { } stray)
        {
            return Fail($"The option {stray} does not go with --remove.");
        }

        if (remove && switches.Contains("--enroll-again"))
        {
            return Fail("The option --enroll-again does not go with --remove.");
        }

        var pipe = values.GetValueOrDefault("--pipe");
        var code = values.GetValueOrDefault("--code");
        var source = code switch
        {
            "-" => SetupCodeSource.StandardInput,
            not null => SetupCodeSource.Argument,
            null when pipe is not null => SetupCodeSource.Window,
            null => SetupCodeSource.Environment,
        };
        if (pipe is not null && code is not null)
        {
            return Fail("With --pipe the code comes from the window, not from --code.");
        }

        return new SetupArgumentsResult(new SetupCommand(
            Worker: args[0] == WorkerWord,
            Remove: remove,
            Server: values.GetValueOrDefault("--server"),
            DeviceName: values.GetValueOrDefault("--name"),
            CodeSource: source,
            Code: source == SetupCodeSource.Argument ? code : null,
            EnrollAgain: switches.Contains("--enroll-again"),
            DataDirectory: values.GetValueOrDefault("--data") ?? Cli.CommandLine.DefaultDataDirectory,
            Json: switches.Contains("--json"),
            PipeName: pipe,
            Relaunched: switches.Contains("--relaunched")), null);
    }

    private static SetupArgumentsResult Fail(string error) => new(null, error);
}
