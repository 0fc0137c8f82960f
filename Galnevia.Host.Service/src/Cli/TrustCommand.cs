/*
 * Serves the administrator's trust list, trust add and trust remove. The record of trust is read
 * and changed through the TrustFile editor that the environment opens, so every change takes the
 * record's lock and is checked again under it. Rows are numbered as list prints them: the trusted
 * entries first, then the accounts that asked or connected. A row number is only good for the
 * list it was read from, so --yes, which asks nothing, takes an account key prefix instead.
 */
using System.Globalization;
using System.Security.Principal;
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Processes;
using Galnevia.Host.Platform.Sessions;
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Trust;
using Galnevia.Host.Service.Pairing;
using Galnevia.Protocol.Signaling;

namespace Galnevia.Host.Service.Cli;

/// <summary>Lists, adds and removes the trusted accounts of this PC; an administrator only.</summary>
internal static class TrustCommand
{
    /// <summary>The shortest account or client key prefix a command may name, and how much of a key is printed.</summary>
    private const int MinKeyLength = 8;

    /// <summary>Exit code for missing rights, as for the pairs commands.</summary>
    private const int ExitAccessDenied = 5;

    public static int Run(TrustRequest command, AppEnvironment environment)
    {
        try
        {
            var editor = environment.OpenTrustFile(command.DataDirectory);
            return command switch
            {
                TrustListCommand => List(editor, environment),
                TrustAddCommand add => Add(add, editor, environment),
                TrustRemoveCommand remove => Remove(remove, editor, environment),
                _ => throw new InvalidOperationException("Unknown trust command."),
            };
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or HostConfigException { InnerException: UnauthorizedAccessException })
        {
            environment.Error.WriteLine("Run this as an administrator: the record of trust is read and changed only with the rights of an administrator.");
            return ExitAccessDenied;
        }
        catch (HostConfigException ex)
        {
            return Fail(environment, ex.Message);
        }
    }

    private static int List(TrustFile.Editor editor, AppEnvironment environment)
    {
        var snapshot = editor.Read(out var protectionIssue);
        if (Unusable(snapshot, protectionIssue) is { } problem)
        {
            return Fail(environment, problem);
        }

        var output = environment.Out;
        var row = 0;
        output.WriteLine("Trusted");
        if (snapshot.Trusted.Count == 0)
        {
            output.WriteLine("  None.");
        }

        foreach (var entry in snapshot.Trusted)
        {
            var scope = entry.Scope == TrustScopes.Account ? "the whole account" : "client " + Short(entry.ClientKey);
            output.WriteLine($"  {++row,2} | {entry.Account} ({Short(entry.AccountKey)}) | {entry.Client} | {scope} | as {entry.WindowsUser} | since {LocalTime(entry.Given, environment.Clock)}");
        }

        output.WriteLine();
        output.WriteLine("Asked or connected");
        if (snapshot.Seen.Count == 0)
        {
            output.WriteLine("  None.");
        }

        foreach (var seen in snapshot.Seen)
        {
            output.WriteLine($"  {++row,2} | {seen.Account} ({Short(seen.AccountKey)}) | {seen.Client} (client {Short(seen.ClientKey)}) | {seen.Purpose}: {seen.Outcome} | {LocalTime(seen.At, environment.Clock)}");
        }

        return 0;
    }

    private static int Add(TrustAddCommand command, TrustFile.Editor editor, AppEnvironment environment)
    {
        if (!TrustScopes.IsKnown(command.Scope))
        {
            return Fail(environment, "Give --scope device or --scope account.");
        }

        var snapshot = editor.ReadForChange(out var protectionIssue);
        if (Unusable(snapshot, protectionIssue) is { } problem)
        {
            return Fail(environment, problem);
        }

        // The device that asked or connected: by its row, or by the keys.
        TrustSeen seen;
        if (RowOf(command.Selection) is { } row)
        {
            if (command.Yes)
            {
                return Fail(environment, "With --yes, name the account by its key prefix: rows change as accounts ask.");
            }

            var index = row - snapshot.Trusted.Count - 1;
            if (index < 0 || index >= snapshot.Seen.Count)
            {
                return Fail(environment, $"Row {row} is no account that asked or connected; trust list shows them.");
            }

            seen = snapshot.Seen[index];
        }
        else
        {
            if (KeyError(command.Selection, command.ClientPrefix) is { } error)
            {
                return Fail(environment, error);
            }

            var matches = snapshot.Seen
                .Where(candidate => candidate.AccountKey.StartsWith(command.Selection, StringComparison.OrdinalIgnoreCase)
                    && (command.ClientPrefix is null || candidate.ClientKey.StartsWith(command.ClientPrefix, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            // For the whole account any of its clients will do; a device must be one.
            if (command.Scope == TrustScopes.Account)
            {
                matches = matches.DistinctBy(candidate => candidate.AccountKey).ToArray();
            }

            if (matches.Length == 0)
            {
                return Fail(environment, "No account that asked or connected has that key.");
            }

            if (matches.Length > 1)
            {
                return Fail(environment, command.Scope == TrustScopes.Device && command.ClientPrefix is null
                    ? "That account asked from more than one client: give --client <client key prefix>."
                    : "More than one account has that key prefix: give more of it.");
            }

            seen = matches[0];
        }

        // The Windows account the trust opens: the one named, else the one signed in at the console.
        WindowsAccount? account = command.WindowsUser is { } name
            ? environment.FindLocalWindowsAccount(name)
            : environment.GetConsoleAccount();
        if (account is null)
        {
            return Fail(environment, command.WindowsUser is null
                ? "Nobody is signed in at the console: give --windows-user <name>."
                : $"This PC has no account of Windows named '{command.WindowsUser}'.");
        }

        var what = Describe(command.Scope, seen.Account, seen.AccountKey, seen.Client, seen.ClientKey);
        var administrator = environment.IsWindowsAdministrator(account.Name) == true
            ? $" {account.Name} is an administrator of this PC."
            : string.Empty;
        if (!Confirm(environment, command.Yes, $"Trust {what}: it opens this PC as {account.Name} without being asked.{administrator}"))
        {
            return Fail(environment, "Cancelled.");
        }

        var entry = new TrustEntry(seen.AccountKey, seen.Account, seen.Client, seen.ClientKey, account.Name, "local",
            environment.Clock.GetUtcNow(), command.Scope, account.Sid, string.IsNullOrWhiteSpace(account.Domain) ? null : account.Domain);
        return editor.AddFromSeen(entry, environment.Clock.GetUtcNow()) switch
        {
            TrustAddOutcome.Added => Done(environment, $"Trusted: {what}, as {account.Name}."),
            TrustAddOutcome.AlreadyThere => Done(environment, $"Already trusted: {what}."),
            TrustAddOutcome.Full => Fail(environment, $"The list is full ({TrustRules.MaxTrusted} entries): remove one first."),
            null => Fail(environment, "That account has not asked or connected any more; trust list shows who has."),
            _ => Fail(environment, "The record of trust could not be changed."),
        };
    }

    private static int Remove(TrustRemoveCommand command, TrustFile.Editor editor, AppEnvironment environment)
    {
        var snapshot = editor.ReadForChange(out var protectionIssue);
        if (Unusable(snapshot, protectionIssue) is { } problem)
        {
            return Fail(environment, problem);
        }

        TrustEntry entry;
        if (RowOf(command.Selection) is { } row)
        {
            if (command.Yes)
            {
                return Fail(environment, "With --yes, name the account by its key prefix: rows change as accounts ask.");
            }

            if (row > snapshot.Trusted.Count)
            {
                return Fail(environment, $"Row {row} is no trusted account; trust list shows them.");
            }

            entry = snapshot.Trusted[row - 1];
        }
        else
        {
            if (!TrustScopes.IsKnown(command.Scope))
            {
                return Fail(environment, "By key, give --scope device or --scope account.");
            }

            if (KeyError(command.Selection, command.ClientPrefix) is { } error)
            {
                return Fail(environment, error);
            }

            if (command.Scope == TrustScopes.Device && command.ClientPrefix is null)
            {
                return Fail(environment, "For a device, give --client <client key prefix>.");
            }

            var matches = snapshot.Trusted
                .Where(candidate => candidate.Scope == command.Scope
                    && candidate.AccountKey.StartsWith(command.Selection, StringComparison.OrdinalIgnoreCase)
                    && (command.Scope == TrustScopes.Account
                        || candidate.ClientKey.StartsWith(command.ClientPrefix!, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            if (matches.Length != 1)
            {
                return Fail(environment, matches.Length == 0
                    ? "No trusted entry has that key."
                    : "More than one trusted entry has that key prefix: give more of it.");
            }

            entry = matches[0];
        }

        var what = Describe(entry.Scope, entry.Account, entry.AccountKey, entry.Client, entry.ClientKey);
        if (!Confirm(environment, command.Yes, $"Stop trusting {what}: it is asked again before it opens this PC."))
        {
            return Fail(environment, "Cancelled.");
        }

        return editor.Remove(entry, environment.Clock.GetUtcNow()) is null
            ? Fail(environment, "That entry is no longer on the list.")
            : Done(environment, $"No longer trusted: {what}.");
    }

    /// <summary>
    /// The account of Windows signed in at the console, or null where nobody is or it cannot be told.
    /// Read from the session's user and domain names, which an administrator may ask for (the
    /// session's token is for the system only).
    /// </summary>
    internal static WindowsAccount ConsoleAccount()
        => WindowsProcessSystem.ConsoleAccountSid(ConsoleSession.ActiveSessionId) is { } sid
            ? WindowsPipeCallers.AccountOf(sid)
            : null!;

    /// <summary>Whether the account is in the local Administrators group; null where that cannot be told.</summary>
    internal static bool? IsWindowsAdministrator(string name)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // The name in its canonical DOMAIN\name form, then its local groups, the indirect ones too.
            var sid = (SecurityIdentifier)new NTAccount(name).Translate(typeof(SecurityIdentifier));
            var account = ((NTAccount)sid.Translate(typeof(NTAccount))).Value;
            if (NetUserGetLocalGroups(null, account, 0, IncludeIndirectGroups, out var buffer, uint.MaxValue, out var read, out var total) != 0)
            {
                return null;
            }

            try
            {
                if (read != total)
                {
                    return null;
                }

                for (var index = 0; index < read; index++)
                {
                    var group = System.Runtime.InteropServices.Marshal.PtrToStringUni(
                        System.Runtime.InteropServices.Marshal.ReadIntPtr(buffer, index * IntPtr.Size));
                    // By SID, so that a localised name of the group still counts.
                    if (group is not null
                        && ((SecurityIdentifier)new NTAccount(group).Translate(typeof(SecurityIdentifier))).Value == "S-1-5-32-544")
                    {
                        return true;
                    }
                }

                return false;
            }
            finally
            {
                NetApiBufferFree(buffer);
            }
        }
        catch (Exception ex) when (ex is SystemException)
        {
            return null;
        }
    }

    /// <summary>LG_INCLUDE_INDIRECT.</summary>
    private const uint IncludeIndirectGroups = 1;

    [System.Runtime.InteropServices.DllImport("netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int NetUserGetLocalGroups(string? server, string user, int level, uint flags, out IntPtr buffer,
        uint preferredMaximumLength, out int entriesRead, out int totalEntries);

    [System.Runtime.InteropServices.DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    /// <summary>A row number as list prints it, or null for a key prefix.</summary>
    private static int? RowOf(string selection) =>
        selection.Length is > 0 and <= 3 && int.TryParse(selection, NumberStyles.None, CultureInfo.InvariantCulture, out var row) && row > 0
            ? row
            : null;

    /// <summary>What is wrong with an account key prefix and a client key prefix, or null.</summary>
    private static string? KeyError(string accountPrefix, string? clientPrefix)
    {
        static bool IsKey(string text) => text.Length is >= MinKeyLength and <= 32 && text.AsSpan().IndexOfAnyExcept("0123456789abcdefABCDEF") < 0;

        if (!IsKey(accountPrefix))
        {
            return $"An account key prefix is {MinKeyLength} to 32 hexadecimal digits, as trust list shows it.";
        }

        return clientPrefix is not null && !IsKey(clientPrefix)
            ? $"A client key prefix is {MinKeyLength} to 32 hexadecimal digits, as trust list shows it."
            : null;
    }

    /// <summary>Why the record of trust that was read cannot be used, or null where it can.</summary>
    private static string? Unusable(TrustSnapshot snapshot, string? protectionIssue) =>
        protectionIssue is not null ? "The record of trust is not used: " + protectionIssue
        : snapshot.Broken ? "The record of trust cannot be read."
        : null;

    /// <summary>What a trust of <paramref name="scope"/> covers, as the prompts and messages name it.</summary>
    private static string Describe(string scope, string account, string accountKey, string client, string clientKey) =>
        scope == TrustScopes.Account
            ? $"the whole account {account} ({Short(accountKey)})"
            : $"the client {client} ({Short(clientKey)}) of the account {account} ({Short(accountKey)})";

    private static bool Confirm(AppEnvironment environment, bool yes, string question)
    {
        if (yes)
        {
            environment.Out.WriteLine(question);
            return true;
        }

        environment.Out.WriteLine(question + " [y/N]");
        environment.Out.Flush();
        var answer = (environment.In ?? Console.In).ReadLine();
        return string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase)
               || string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase);
    }

    private static string Short(string key) => key.Length <= MinKeyLength ? key : key[..MinKeyLength];

    private static string LocalTime(DateTimeOffset time, TimeProvider clock) =>
        TimeZoneInfo.ConvertTime(time, clock.LocalTimeZone).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    private static int Done(AppEnvironment environment, string message)
    {
        environment.Out.WriteLine(message);
        return 0;
    }

    private static int Fail(AppEnvironment environment, string message)
    {
        environment.Error.WriteLine(message);
        return 1;
    }
}
