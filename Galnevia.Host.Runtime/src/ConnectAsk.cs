/*
 * Builds the argument list for a private prompt from a ConnectAsk, reads such a list back into a
 * ParsedConnectAsk, and maps the prompt's exit code to an AskAnswer. Arguments writes the option
 * word first and then option/value pairs, including an absolute deadline in Unix milliseconds.
 * Parse accepts only that shape and turns the deadline back into a remaining wait through
 * WaitUntil. Both sides pass text through Clean and user lists through CleanUsers, so each value
 * is one trimmed line of at most 64 chars and each list holds at most eight comma-free names.
 */
using System.Globalization;
using System.Text;

namespace Galnevia.Host.Runtime;

/// <summary>Asked privately before showing a card to a trusted identity.</summary>
public sealed record ConnectAsk(
    string ClientName,
    string Account,
    TimeSpan Wait,
    ConnectAskKind Kind = ConnectAskKind.Desktop,
    string WindowsUser = "",
    string KeyType = "",
    string KeyFingerprint = "",
    string KeyComment = "",
    IReadOnlyList<string>? KeyUsers = null,
    IReadOnlyList<string>? AdminUsers = null);

/// <summary>A request already accepted by the private entry point.</summary>
public sealed record ParsedConnectAsk(
    string Account,
    string From,
    TimeSpan Wait,
    ConnectAskKind Kind,
    string WindowsUser,
    string KeyType,
    string KeyFingerprint,
    string KeyComment,
    IReadOnlyList<string> KeyUsers,
    IReadOnlyList<string> AdminUsers);

/// <summary>Words exchanged privately with the provider client.</summary>
public static class ConnectAskWords
{
    private const string Kind = "--kind";
    private const string User = "--user";
    private const string KeyType = "--key-type";
    private const string KeyFingerprint = "--key-fp";
    private const string KeyComment = "--key-comment";
    private const string KeyUsers = "--key-users";
    private const string AdminUsers = "--admin-users";

    public const string Option = "--ask-connect";
    public const string Account = "--account";
    public const string From = "--from";
    public const string Until = "--until";
    /// <summary>
    /// These are the prompt's exit codes; AnswerOf treats every other code, including zero, as
    /// Unavailable.
    /// </summary>
    public const int Allowed = 10;
    public const int Declined = 11;
    public const int NotAnswered = 12;
    public const int AllowedAccount = 13;
    /// <summary>
    /// This is the wait cap in seconds; WaitUntil allows one more second than this when it reads a
    /// deadline back.
    /// </summary>
    public const int MaxSeconds = 600;

    public static IReadOnlyList<string> Arguments(ConnectAsk ask, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(ask);
        // The wait is held to 1 to 600 seconds, so a zero wait still gives one second and a
        // 30-minute wait becomes 10 minutes; the deadline is now plus that span.
        var clamped = TimeSpan.FromSeconds(Math.Clamp(ask.Wait.TotalSeconds, 1, MaxSeconds));
        var until = (now + clamped).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        // Every kind cleans each value here; Parse cleans all of them again on the way in.
        var baseArguments = ask.Kind switch
        {
            ConnectAskKind.Desktop => new[]
            {
                Option, Account, Clean(ask.Account), From, Clean(ask.ClientName), Until, until
            },
            ConnectAskKind.Ssh => new[]
            {
                Option, Account, Clean(ask.Account), From, Clean(ask.ClientName), Until, until,
                Kind, "ssh", User, Clean(ask.WindowsUser), KeyUsers, string.Join(',', CleanUsers(ask.KeyUsers ?? []))
            },
            ConnectAskKind.SshKey => new[]
            {
                Option, Account, Clean(ask.Account), From, Clean(ask.ClientName), Until, until,
                Kind, "ssh-key", User, Clean(ask.WindowsUser), KeyType, Clean(ask.KeyType),
                KeyFingerprint, Clean(ask.KeyFingerprint), KeyComment, Clean(ask.KeyComment)
            },
            ConnectAskKind.Trust => new[]
            {
                Option, Account, Clean(ask.Account), From, Clean(ask.ClientName), Until, until,
                Kind, "trust", User, Clean(ask.WindowsUser)
            },
            _ => throw new ArgumentOutOfRangeException(nameof(ask), "The question has an unknown kind.")
        };
        // Admin users are appended only for non-desktop kinds, and only when at least one name
        // survives cleaning; Parse rejects a desktop list that carries them.
        if (ask.Kind == ConnectAskKind.Desktop || ask.AdminUsers is not { Count: > 0 })
        {
            return baseArguments;
        }
        var admins = CleanUsers(ask.AdminUsers);
        return admins.Length == 0
            ? baseArguments
            : [.. baseArguments, AdminUsers, string.Join(',', admins)];
    }

    public static ParsedConnectAsk? Parse(IReadOnlyList<string> args, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(args);
        // The list must be the option word followed by whole pairs, so its count is odd (three
        // pairs give seven), which also keeps args[index + 1] in range below.
        if (args.Count == 0 || args[0] != Option || args.Count % 2 == 0)
        {
            return null;
        }
        var words = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 1; index < args.Count; index += 2)
        {
            var option = args[index];
            // An unknown or repeated option rejects the whole list rather than letting a later
            // value win.
            if (option is not (Account or From or Kind or User or Until or KeyType or KeyFingerprint or KeyComment or AdminUsers or KeyUsers) ||
                !words.TryAdd(option, args[index + 1]))
            {
                return null;
            }
        }
        // Account, source and deadline are required, and a deadline that WaitUntil refuses rejects
        // the request.
        if (!words.TryGetValue(Account, out var accountArg) ||
            !words.TryGetValue(From, out var fromArg) ||
            !words.TryGetValue(Until, out var untilArg) ||
            WaitUntil(Clean(untilArg), now) is not { } wait)
        {
            return null;
        }
        var windowsUser = Word(User);
        var keyType = Word(KeyType);
        var keyFingerprint = Word(KeyFingerprint);
        // With no kind word the request is a desktop one, accepted only without admin users.
        // Otherwise the kind must be ssh, ssh-key or trust, with a non-empty cleaned user; ssh-key
        // also needs key type and fingerprint, and trust must carry no key options. Fields a kind
        // does not use are set empty.
        return words.TryGetValue(Kind, out var kindArg) ? Clean(kindArg) switch
        {
            "ssh" when windowsUser.Length > 0 => new ParsedConnectAsk(
                Clean(accountArg), Clean(fromArg), wait, ConnectAskKind.Ssh,
                windowsUser, "", "", "", Users(KeyUsers), Users(AdminUsers)),
            "ssh-key" when windowsUser.Length > 0 && keyType.Length > 0 && keyFingerprint.Length > 0 => new ParsedConnectAsk(
                Clean(accountArg), Clean(fromArg), wait, ConnectAskKind.SshKey,
                windowsUser, keyType, keyFingerprint, Word(KeyComment), [], Users(AdminUsers)),
            "trust" when windowsUser.Length > 0 && !words.Keys.Any(option =>
                option == KeyType || option == KeyFingerprint || option == KeyComment || option == KeyUsers) => new ParsedConnectAsk(
                Clean(accountArg), Clean(fromArg), wait, ConnectAskKind.Trust, windowsUser,
                "", "", "", [], Users(AdminUsers)),
            _ => null
        } : words.ContainsKey(AdminUsers)
            ? null
            : new ParsedConnectAsk(
                Clean(accountArg), Clean(fromArg), wait, ConnectAskKind.Desktop,
                "", "", "", "", [], []);

        // Missing options read as empty text or an empty list; user lists are split on the comma
        // that Arguments joins with.
        string Word(string option) => Clean(words.GetValueOrDefault(option, string.Empty));
        string[] Users(string option) => CleanUsers(words.GetValueOrDefault(option)?.Split(',') ?? []);
    }

    internal static string Clean(string value)
    {
        var result = new StringBuilder(value.Length);
        for (var index = 0; index < value.Length;)
        {
            // A surrogate pair is tested and copied as one code point.
            var count = char.IsSurrogatePair(value, index) ? 2 : 1;
            var category = char.GetUnicodeCategory(value, index);
            // This drops line and paragraph separators, control and format characters, which are
            // the categories between these bounds, but keeps ordinary spaces, so a name with an
            // embedded tab and surrounding spaces becomes one trimmed word.
            if (category is < UnicodeCategory.LineSeparator or > UnicodeCategory.Format)
            {
                result.Append(value, index, count);
            }
            index += count;
        }
        var cleaned = result.ToString().Trim();
        // Longer text is cut to 64 chars, or 63 when the 64th is a high surrogate so no pair is
        // split, then trimmed again in case the cut ends on spaces.
        return cleaned.Length <= 64
            ? cleaned
            : cleaned[..(char.IsHighSurrogate(cleaned[63]) ? 63 : 64)].TrimEnd();
    }

    /// <summary>
    /// Commas are removed because lists travel as one comma-joined value; blank names are dropped
    /// and only the first eight kept, so "a,b", " " and "c" give "ab" and "c".
    /// </summary>
    private static string[] CleanUsers(IEnumerable<string> users) =>
        users.Select(user => Clean(user.Replace(",", "", StringComparison.Ordinal)))
            .Where(user => user.Length > 0)
            .Take(8)
            .ToArray();

    /// <summary>Exact wait from a protected deadline, without turning millenaire values into overflow.</summary>
    public static TimeSpan? WaitUntil(string until, DateTimeOffset now)
    {
        var current = now.ToUnixTimeMilliseconds();
        // NumberStyles.None accepts plain digits only, so signs, spaces and values beyond long
        // fail instead of overflowing. The deadline may lie at most 601 seconds ahead, and a past
        // one gives a zero wait: with now at 1,000 ms, "301000" gives 300 seconds and "603000" is
        // refused.
        return long.TryParse(until, NumberStyles.None, CultureInfo.InvariantCulture, out var deadline) &&
               deadline <= current + (MaxSeconds * 1000L + 1000L)
            ? TimeSpan.FromMilliseconds(Math.Max(0, deadline - current))
            : null;
    }

    public static AskAnswer AnswerOf(uint exitCode) => exitCode switch
    {
        Allowed => AskAnswer.Allowed,
        AllowedAccount => AskAnswer.AllowedAccount,
        Declined => AskAnswer.Declined,
        NotAnswered => AskAnswer.NotAnswered,
        _ => AskAnswer.Unavailable
    };

    /// <summary>
    /// Answers without their own code, Unavailable included, become Declined, so AnswerOf on the
    /// result gives Declined.
    /// </summary>
    public static int ExitCodeOf(AskAnswer answer) => answer switch
    {
        AskAnswer.Allowed => Allowed,
        AskAnswer.AllowedAccount => AllowedAccount,
        AskAnswer.NotAnswered => NotAnswered,
        _ => Declined
    };
}
