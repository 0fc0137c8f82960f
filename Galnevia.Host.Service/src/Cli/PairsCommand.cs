/*
 * Serves the administrator's pairs list and pairs remove commands. Run finds the device id of the
 * enrolled PC from its configuration file, opens the pair record through the environment's
 * OpenPairs, reads one snapshot and hands it to List or Remove. Both subcommands work from that
 * single snapshot: Remove picks its target from what was read, and the store then reports whether
 * that target is still there. All text goes to the environment's writers. The return value is the
 * process exit code: 0 for success, 1 for every reported failure and 5 for missing rights.
 */
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Pairs;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galnevia.Host.Service.Cli;

/// <summary>Lists and removes the local pairs of Windows accounts; an administrator only.</summary>
internal static class PairsCommand
{
    /// <summary>
    /// Exit code for missing rights, kept apart from the 1 that Fail returns so that a caller can
    /// tell a rights problem from other failures.
    /// </summary>
    private const int ExitAccessDenied = 5;

    /// <summary>
    /// Shortest key prefix a selection may give. It is also how much of the key List and the remove
    /// messages print, so a printed key prefix is long enough to be typed back.
    /// </summary>
    private const int MinKeyLength = 8;

    private const string Title = "Pairs of accounts of Windows with accounts of Galnevia";

    private const string SelectionHelp = "Name the pair by the start of its key and the end of its SID, as "
        + "pairs list shows them: <key>:<end of SID>.";

    public static int Run(PairsRequest command, AppEnvironment environment)
    {
        try
        {
            // Probing the configuration first lets an unenrolled PC be reported as such instead of
            // surfacing a missing-file error from loading the configuration.
            var deviceId = DeviceIdOf(command.DataDirectory);
            if (deviceId is null)
            {
                // Listing a PC that is not enrolled tells that truth instead of failing on a missing file.
                if (command is PairsListCommand)
                {
                    environment.Out.WriteLine("This PC is not enrolled.");
                    return 0;
                }

                return Fail(environment, "This PC is not enrolled.");
            }

            var store = environment.OpenPairs(command.DataDirectory, deviceId);
            // One read serves both subcommands, and a broken record stops list and remove alike,
            // with the store's reason in the message.
            var snapshot = store.Read(out var brokenReason);
            if (snapshot.Broken)
            {
                return Fail(environment, $"The record of pairs cannot be used: {brokenReason}");
            }

            return command switch
            {
                PairsListCommand _ => List(snapshot, environment),
                PairsRemoveCommand remove => Remove(remove, store, snapshot, environment),
                _ => throw new InvalidOperationException("Unknown pairs command."),
            };
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or
            (HostConfigException { InnerException: UnauthorizedAccessException }))
        {
            // Access errors arrive either directly or wrapped in a HostConfigException. Both map
            // to exit code 5, and the message names the verb of the subcommand that was refused.
            var verb = command is PairsListCommand ? "read" : "changed";
            environment.Error.WriteLine(
                $"Run this as an administrator: the pairs are {verb} only with the rights of an administrator.");
            return ExitAccessDenied;
        }
        catch (HostConfigException ex)
        {
            // Any other configuration failure is an ordinary failure carrying its own message.
            return Fail(environment, ex.Message);
        }
    }

    /// <summary>The pair record of the enrolled PC; the list and the remove use this very reader and writer.</summary>
    internal static PairStore Open(string directory, string deviceId) => new(
        directory, deviceId, NullLogger.Instance, TimeProvider.System, true);

    private static int List(PairSnapshot snapshot, AppEnvironment environment)
    {
        var output = environment.Out;
        output.WriteLine(Title);
        if (snapshot.Pairs.Count == 0)
        {
            output.WriteLine("None.");
            return 0;
        }

        // One moment is taken for all rows so every pair is judged against the same time. StandsAt
        // decides whether a pair still holds at that moment.
        var now = environment.Clock.GetUtcNow();
        foreach (var pair in snapshot.Pairs)
        {
            var status = pair.StandsAt(now)
                ? $"until {LocalTime(pair.ExpiresOn, environment.Clock)}"
                : $"expired on {LocalTime(pair.ExpiresOn, environment.Clock)}";
            // Each row reads selector | account | status, and the first column is exactly what
            // pairs remove accepts.
            output.WriteLine($"{Selector(pair)} | {Display(pair)} | {status}");
        }

        output.WriteLine();
        output.WriteLine("Remove one with: pairs remove <key>:<end of SID> (as in the first column)");
        return 0;
    }

    private static int Remove(PairsRemoveCommand command, PairStore store, PairSnapshot snapshot, AppEnvironment environment)
    {
        // A selection not in the accepted key:end form fails with the help text before any pair is
        // looked at.
        if (ParseSelection(command.Selection) is not var (key, end))
        {
            return Fail(environment, SelectionHelp);
        }

        // Matching ignores case. The key must start with the given prefix, and the SID must end
        // with a hyphen plus the given end. So end 1001 matches a SID ending -1001 but not one
        // ending -11001, and giving more of the SID, such as 21-1001, narrows a match that hit
        // several pairs.
        var selected = snapshot.Pairs
            .Where(pair => pair.AccountKey.StartsWith(key, StringComparison.OrdinalIgnoreCase)
                && pair.Account.Sid.EndsWith($"-{end}", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (selected.Length == 0)
        {
            return Fail(environment, "No pair matches that selection.");
        }

        if (selected.Length > 1)
        {
            return Fail(environment, "More than one pair matches that selection. Give more of the end of the SID.");
        }

        var target = selected[0];
        var prompt = $"Remove the pair of {Display(target)} with the account {target.AccountKey[..MinKeyLength]}";
        // Yes skips the question but still states which pair is removed.
        if (command.Yes)
        {
            environment.Out.WriteLine($"{prompt}. Its account of Galnevia opens it without the Windows password no more.");
        }
        else
        {
            environment.Out.WriteLine($"{prompt}? Its account of Galnevia opens it without the Windows password no more. [y/N]");
            // Flushing puts the question on screen before ReadLine blocks. Without In the real
            // console is read, and any answer but y or yes, including end of input, cancels with
            // exit code 1.
            environment.Out.Flush();
            var answer = (environment.In ?? Console.In).ReadLine();
            if (!string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase))
            {
                return Fail(environment, "Cancelled.");
            }
        }

        // Removed, Missing (the store no longer finds the target read earlier) and any other
        // outcome each get their own message. Only Removed returns 0.
        return store.Remove(target, out var reason) switch
        {
            PairRemoveOutcome.Removed => Confirm(environment, target),
            PairRemoveOutcome.NotThere => Fail(environment, "The selected pair is gone."),
            _ => Fail(environment, $"The record of pairs could not be changed: {reason}"),
        };
    }

    private static int Confirm(AppEnvironment environment, WindowsPair pair)
    {
        environment.Out.WriteLine($"The pair of {Display(pair)} with the account {pair.AccountKey[..MinKeyLength]} was removed.");
        return 0;
    }

    /// <summary>
    /// The key and the end of the SID separated by a colon. The key is 8 to 32 hexadecimal digits;
    /// the end of the SID is digits and hyphens that neither begin nor end with a hyphen.
    /// </summary>
    private static (string Key, string Sid)? ParseSelection(string selection)
    {
        // Splits at the first colon, so a second colon lands in the SID part and fails its digit
        // check.
        var separator = selection.IndexOf(':', StringComparison.Ordinal);
        if (separator < 0)
        {
            return null;
        }

        var key = selection[..separator];
        var sid = selection[(separator + 1)..];
        var keyValid = key.Length is >= MinKeyLength and <= 32
            && key.AsSpan().IndexOfAnyExcept("0123456789abcdefABCDEF") < 0;
        // The SID part may hold several hyphenated components, for example 21-1001, but may not
        // begin or end with a hyphen.
        var sidValid = sid.Length is >= 1 and <= 184
            && sid[0] != '-' && sid[^1] != '-'
            && sid.AsSpan().IndexOfAnyExcept("0123456789-") < 0;
        return keyValid && sidValid ? (key, sid) : null;
    }

    /// <summary>The key's first eight characters and the SID's relative identifier.</summary>
    private static string Selector(WindowsPair pair) =>
        string.Concat(pair.AccountKey.AsSpan(0, MinKeyLength), ":", pair.Account.Sid[(pair.Account.Sid.LastIndexOf('-') + 1)..]);

    /// <summary>
    /// Uses the domain-qualified name when there is a domain. Printable keeps a stray control or
    /// separator character in an account name from breaking a row or prompt across lines.
    /// </summary>
    private static string Display(WindowsPair pair) =>
        Printable(pair.Account.Domain is null ? pair.Account.Name : $"{pair.Account.Domain}\\{pair.Account.Name}");

    /// <summary>The device id of the enrolled PC; null where its configuration file is missing.</summary>
    private static string DeviceIdOf(string directory)
    {
        try
        {
            // Only whether the file exists is probed here. Other errors, such as missing rights,
            // propagate to the handlers in Run.
            File.GetAttributes(HostConfig.GetPath(directory));
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }

        return HostConfig.Load(directory).DeviceId;
    }

    private static int Fail(AppEnvironment environment, string message)
    {
        environment.Error.WriteLine(message);
        return 1;
    }

    private static string LocalTime(DateTimeOffset time, TimeProvider clock)
    {
        // Converts with the clock's time zone rather than reading the machine's directly.
        // Formatting in the invariant culture keeps the output the same whatever the culture
        // settings.
        var local = TimeZoneInfo.ConvertTime(time, clock.LocalTimeZone);
        return local.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Turns controls, format characters and line and paragraph separators into spaces; nothing else is changed.</summary>
    private static string Printable(string text) => string.Concat(text.EnumerateRunes().Select(rune =>
        System.Text.Rune.GetUnicodeCategory(rune) switch
        {
            System.Globalization.UnicodeCategory.Control or System.Globalization.UnicodeCategory.Format
                or System.Globalization.UnicodeCategory.LineSeparator
                or System.Globalization.UnicodeCategory.ParagraphSeparator => " ",
            _ => rune.ToString(),
        }));
}
