/*
 * Checks CommandLine.Parse, CommandLine.Quote and LaunchModes.Select on lines split at single
 * spaces. Parsed runs Parse with a lookup for environment variables and requires that there is no
 * error before returning the command. The error cases require the opposite: no command and an
 * exact message. Quote is compared with whole Windows command lines, and Select with the mode that
 * a line's first word picks.
 */
using Galnevia.Host.Service.Cli;

namespace Galnevia.Tests.HostService;

/// <summary>
/// The supervisor's command line: what Parse makes of a line and what it refuses, how the service's
/// line is quoted, and how the program's first word picks its mode.
/// </summary>
public class CommandLineTests
{
    /// <summary>
    /// Every lookup gives null, so no environment variable counts as set unless a test passes its
    /// own lookup.
    /// </summary>
    private static readonly Func<string, string> NoVariables = _ => null!;

    /// <summary>
    /// Splitting at single spaces means no value in these tests can contain a space.
    /// </summary>
    private static ServiceCommand Parsed(string line, Func<string, string>? variables = null)
    {
        var result = CommandLine.Parse(line.Split(' '), variables ?? NoVariables);
        Assert.Null(result.Error);
        return result.Command;
    }

    [Fact]
    public void EnrollTakesTheCodeFromTheArgumentTheInputOrTheEnvironment()
    {
        // With --user, a password file and no --name, the command is EnrollCommand and DeviceName
        // stays null.
        var byUser = Assert.IsType<EnrollCommand>(Parsed("enroll --server https://s --user ann --password-file p --data D"));
        Assert.Equal(("D", "https://s", "ann", null, "p"), (byUser.DataDirectory, byUser.Server, byUser.User, byUser.DeviceName, byUser.PasswordFile));

        // When --data is left out, the directory falls back to CommandLine.DefaultDataDirectory.
        var argument = Assert.IsType<EnrollWithCodeCommand>(Parsed("enroll --server https://s --code ABC --name PC"));
        Assert.Equal((EnrollCodeSource.Argument, "ABC", "PC", CommandLine.DefaultDataDirectory),
            (argument.Source, argument.Code, argument.DeviceName, argument.DataDirectory));

        // "-" is a value: the code comes from the standard input.
        Assert.Equal(EnrollCodeSource.StandardInput, Assert.IsType<EnrollWithCodeCommand>(Parsed("enroll --server https://s --code -")).Source);

        // Neither --user nor --code: the variable, where it is set.
        var environment = Assert.IsType<EnrollWithCodeCommand>(Parsed("enroll --server https://s",
            name => name == CommandLine.EnrollCodeVariable ? "XYZ" : null!));
        // The code read from the environment is not copied into the command, so Code is null.
        Assert.Equal((EnrollCodeSource.Environment, null), (environment.Source, environment.Code));
    }

    [Fact]
    public void TheOtherCommandsCarryTheirWordsAndSwitches()
    {
        Assert.True(Assert.IsType<InstallCommand>(Parsed("install --start")).Start);
        Assert.Equal("X", Assert.IsType<RunCommand>(Parsed("run --data X")).DataDirectory);
        Assert.IsType<TrustListCommand>(Parsed("trust"));
        var add = Assert.IsType<TrustAddCommand>(Parsed("trust add 0a1b2c3d --scope device --client 99887766 --windows-user ann --yes"));
        Assert.Equal(("0a1b2c3d", "device", "99887766", "ann", true), (add.Selection, add.Scope, add.ClientPrefix, add.WindowsUser, add.Yes));
        var remove = Assert.IsType<TrustRemoveCommand>(Parsed("trust remove 3"));
        // Options that are not given come out as null for Scope and false for Yes.
        Assert.Equal(("3", null, false), (remove.Selection, remove.Scope, remove.Yes));
        var pair = Assert.IsType<PairsRemoveCommand>(Parsed("pairs remove 0a1b2c3d:1001 --yes"));
        Assert.Equal(("0a1b2c3d:1001", true), (pair.Selection, pair.Yes));
        // --help on a command gives HelpCommand instead of that command.
        Assert.IsType<HelpCommand>(Parsed("status --help"));
    }

    [Theory]
    [InlineData("enroll --server", "The option --server needs a value.")]
    [InlineData("enroll --server https://s --code", "The option --code needs a value.")]
    [InlineData("enroll --name --server https://s", "The option --name needs a value.")]
    [InlineData("frobnicate", "Unknown command 'frobnicate'.")]
    [InlineData("status --verbose", "Unknown option '--verbose'.")]
    [InlineData("install --yes", "The option --yes does not go with install.")]
    [InlineData("enroll --code ABC", "enroll needs --server <url>.")]
    [InlineData("enroll --server https://s --user ann --code ABC", "enroll takes --user or --code, not both.")]
    [InlineData("enroll --server https://s", "enroll needs --user <name> or --code <code|->, or the environment variable GALNEVIA_ENROLL_CODE.")]
    [InlineData("trust add 1 --scope room", "--scope is device or account.")]
    [InlineData("pairs remove", "pairs remove needs one pair: <key>:<end of SID>.")]
    [InlineData("status extra", "Unexpected argument 'extra'.")]
    public void ALineThatIsNotUnderstoodSaysWhy(string line, string error)
    {
        // Both sides are checked: an error means no command, and the message must match exactly.
        var result = CommandLine.Parse(line.Split(' '), NoVariables);
        Assert.Null(result.Command);
        Assert.Equal(error, result.Error);
    }

    /// <summary>
    /// Quoting follows Windows splitting: the path is quoted for its space, and so is an empty word
    /// or one with a space or quote. Backslashes are doubled only before a quote. For example,
    /// C:\My Data\ becomes "C:\My Data\\" so that the last backslash does not escape the closing
    /// quote. Two backslashes before a quote become four, plus one for the quote itself.
    /// </summary>
    [Theory]
    [InlineData(new[] { "run" }, "\"C:\\Program Files\\Galnevia\\Galnevia.exe\" run")]
    [InlineData(new[] { "--data", "C:\\My Data\\" }, "\"C:\\Program Files\\Galnevia\\Galnevia.exe\" --data \"C:\\My Data\\\\\"")]
    [InlineData(new[] { "say \"hi\"", "" }, "\"C:\\Program Files\\Galnevia\\Galnevia.exe\" \"say \\\"hi\\\"\" \"\"")]
    [InlineData(new[] { "a\\\\\"b" }, "\"C:\\Program Files\\Galnevia\\Galnevia.exe\" \"a\\\\\\\\\\\"b\"")]
    public void QuoteWritesWhatWindowsSplitsBackIntoTheSameWords(string[] arguments, string expected) =>
        Assert.Equal(expected, CommandLine.Quote(@"C:\Program Files\Galnevia\Galnevia.exe", arguments));

    /// <summary>
    /// An empty line becomes no words, because splitting "" would give one empty word. "Status"
    /// with a capital S falls to Windows mode, so the match is case-sensitive.
    /// </summary>
    [Theory]
    [InlineData("", LaunchMode.Windows)]
    [InlineData("streamer --pipe x", LaunchMode.Streamer)]
    [InlineData("setup --remove", LaunchMode.Setup)]
    [InlineData("setup-worker", LaunchMode.Setup)]
    [InlineData("setup-cable -", LaunchMode.Setup)]
    [InlineData("--snapshot f", LaunchMode.Snapshot)]
    [InlineData("--watch 12", LaunchMode.Watch)]
    [InlineData("keyboard-dump --out d", LaunchMode.KeyboardDump)]
    [InlineData("pairs list", LaunchMode.HostCommand)]
    [InlineData("Status", LaunchMode.Windows)]
    [InlineData("/?", LaunchMode.Help)]
    public void TheFirstWordPicksTheMode(string line, LaunchMode mode) =>
        Assert.Equal(mode, LaunchModes.Select(line.Length == 0 ? [] : line.Split(' ')));
}
