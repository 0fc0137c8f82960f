/*
 * Reads and rewrites the host's JSON record of client account keys paired with Windows accounts,
 * and turns any outcome into a State rather than an exception. Load checks the file's protection,
 * shape, owner and contents. Change takes the directory lock, reloads, applies the caller's edit
 * and validates the result with IsValid before writing through ProtectedRecordFile. Document and
 * PairRow fix how the record looks on disk.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galnevia.Host.Core;
using Galnevia.Host.Runtime.Trust;

namespace Galnevia.Host.Runtime.Pairs;

/// <summary>
/// The on-disk shape of the pairs file, separate from the record type so the
/// names can change without changing what the host believes. The file belongs
/// to one registration, named by its device id.
/// </summary>
internal static class PairFile
{
    public const string Name = "pairs.json";
    internal const string LockName = "pairs.lock";
    private const string PlatformIssue = "this platform does not protect the record of pairs";
    private const string Unreadable = "the record of pairs cannot be read";
    private const int MaxNameLength = 256;
    /// <summary>
    /// Camel case turns DeviceId into deviceId, which is the name Load looks up by hand before
    /// deserializing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Strict)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    // A missing file is an empty record.
    private static readonly State Empty = new(new PairSnapshot(Array.Empty<WindowsPair>(), false));

    /// <summary>
    /// What the record says and how it came to say so. A broken record is not
    /// an empty one: taking it for empty would hand whoever can write the file
    /// a way to remove everyone's pairing, so the broken record is reported and
    /// left exactly as it is until a pairing is ended in an ordinary way.
    /// Unprotected travels with the record it describes, so the flag is
    /// current and one read can never take it from another.
    /// </summary>
    internal sealed record State(
        PairSnapshot Snapshot,
        string? Error = null,
        bool Unprotected = false,
        bool RegistrationMismatch = false);

    /// <summary>
    /// When access is null the trusted SIDs come from WindowsAccess. Access errors become a broken
    /// State unless throwOnAccessDenied lets them propagate.
    /// </summary>
    internal static State Load(string directory, string deviceId,
        ProtectedRecordFile.Access? access, bool throwOnAccessDenied = false)
    {
        var path = Path.Combine(directory, Name);
        try
        {
            // Elsewhere than on Windows a missing file is still an empty
            // record, but an existing one cannot be protected.
            if (!OperatingSystem.IsWindows())
            {
                // This call only makes a missing file throw, so a missing file still reaches the
                // empty-record handler below.
                File.GetAttributes(path);
                return Broken(PlatformIssue, unprotected: true);
            }
            using var file = ProtectedRecordFile.OpenChecked(path, directory,
                (access ?? ProtectedRecordFile.WindowsAccess).TrustedSids,
                out var trusted, out var rejection);
            if (file is null) return Broken(rejection!, unprotected: true);
            // Duplicate property names make parsing fail, and that failure is caught below as an
            // unreadable record.
            using var document = JsonDocument.Parse(
                file, new JsonDocumentOptions { AllowDuplicateProperties = false });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return Broken(Unreadable);
            // A record that is not ours may be a deliberate decoy or a file
            // left by another host, so it is reported not as broken but as one
            // that is not this registration's.
            if (!document.RootElement.TryGetProperty("deviceId", out var field)
                || field.ValueKind == JsonValueKind.Null
                || (field.ValueKind == JsonValueKind.String && field.GetString() != deviceId))
            {
                // For example, if this host is device "A", a file naming device "B", or one whose
                // deviceId is missing or null, gives an empty, unbroken snapshot flagged as a
                // mismatch. A later Change can then write this device's record over it.
                return Empty with { RegistrationMismatch = true };
            }
            var stored = JsonSerializer.Deserialize<Document>(document.RootElement, Json)?.Pairs;
            // A time written without a zone or offset deserializes with Kind Unspecified and
            // cannot be placed in UTC, so it breaks the record instead of being guessed.
            if (stored is null
                || stored.Any(row => row is null || row.GivenUtc.Kind == DateTimeKind.Unspecified
                    || row.RenewedUtc.Kind == DateTimeKind.Unspecified))
            {
                return Broken(Unreadable);
            }
            // ToUniversalTime turns a time read with an offset into UTC, so every DateTimeOffset
            // built here has offset zero.
            var pairs = stored.Select(row => new WindowsPair(
                row.AccountKey,
                new WindowsAccount(row.WindowsUser, row.WindowsSid, row.WindowsDomain),
                new DateTimeOffset(row.GivenUtc.ToUniversalTime()),
                new DateTimeOffset(row.RenewedUtc.ToUniversalTime()))).ToArray();
            return IsValid(pairs)
                ? new State(new PairSnapshot(Array.AsReadOnly(pairs), false))
                : Broken(Unreadable);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // This handler must come before the IOException one, because both exceptions derive
            // from IOException.
            return Empty;
        }
        catch (JsonException) { return Broken(Unreadable); }
        catch (UnauthorizedAccessException exception) when (!throwOnAccessDenied)
        {
            return Broken("the security of the record cannot be read: " + exception.Message, unprotected: true);
        }
        catch (IOException exception)
        {
            return Broken("the record of pairs cannot be read: " + exception.Message);
        }
    }

    /// <summary>
    /// Runs edit on a snapshot read under the lock and writes what it returns. Failed is the result
    /// reported whenever nothing is applied, and Written is true only after a write. The lock is
    /// released when held is disposed, after any write.
    /// </summary>
    internal static Mutation<T> Change<T>(string directory, string deviceId,
        ProtectedRecordFile.Access? access, T failed, Func<PairSnapshot, (PairSnapshot, T)> edit,
        bool throwOnAccessDenied = false)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new Mutation<T>(failed, null, false, PlatformIssue, true);
        }
        access ??= ProtectedRecordFile.WindowsAccess;
        // Every change begins with a fresh read under the directory lock, so
        // two at once cannot undo one another's writes.
        using var held = ProtectedRecordFile.TryLock(directory, LockName, access, out var held_error,
            out var held_unprotected, throwOnAccessDenied);
        // If the lock cannot be taken, the change ends before the record is read and Before stays
        // null.
        if (held is null) return new Mutation<T>(failed, null, false, held_error, held_unprotected);
        var before = Load(directory, deviceId, access, throwOnAccessDenied);
        // A broken record is left alone rather than overwritten, which would
        // turn a report of corruption into its cause.
        if (before.Snapshot.Broken) return new Mutation<T>(failed, before, false, before.Error, before.Unprotected);
        try
        {
            var (next, result) = edit(before.Snapshot);
            // An edit that wants no change returns the very snapshot it was given. Its result is
            // kept, but nothing is written.
            if (ReferenceEquals(next, before.Snapshot)) return new Mutation<T>(result, before, false, null);
            // The edit's output must pass the same limits that Load enforces on a record it reads.
            if (!IsValid(next.Pairs))
            {
                return new Mutation<T>(failed, before, false, "the change does not make a valid record of pairs");
            }
            Write(Path.Combine(directory, Name), deviceId, next, access);
            return new Mutation<T>(result, before, true, null);
        }
        catch (Exception exception) when (exception is IOException
            || (exception is UnauthorizedAccessException && !throwOnAccessDenied))
        {
            return new Mutation<T>(failed, before, false, exception.Message);
        }
    }

    /// <summary>
    /// Checks the count, each pair's key, SID and names, that Given is not after Renewed, that no
    /// key and SID pair repeats, and the limit per Windows account. For example, six pairs whose
    /// SIDs differ only in letter case fall into one group and fail the limit of five.
    /// </summary>
    internal static bool IsValid(IReadOnlyList<WindowsPair> pairs) =>
        pairs.Count <= PairRules.MaxPairs
        && pairs.All(pair => PairRules.IsAccountKey(pair.AccountKey)
            && PairRules.IsUserSid(pair.Account.Sid) && IsName(pair.Account.Name)
            && (pair.Account.Domain is null || IsName(pair.Account.Domain))
            && pair.Given <= pair.Renewed)
        && pairs.Select(pair => (pair.AccountKey, Sid: pair.Account.Sid.ToUpperInvariant())).Distinct().Count()
            == pairs.Count
        && pairs.GroupBy(pair => pair.Account.Sid, StringComparer.OrdinalIgnoreCase)
            .All(group => group.Count() <= PairRules.MaxPerAccountOfWindows);

    /// <summary>
    /// A name that is blank, longer than 256 characters, or holds any control character, such as a
    /// line break, is refused.
    /// </summary>
    private static bool IsName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name.Length <= MaxNameLength && !name.Any(char.IsControl);

    /// <summary>
    /// A record that cannot be trusted, with nothing in it. Anything that came
    /// out of the file before it was found to be broken is gone; carrying it
    /// would let one word past a length check answer for the whole record.
    /// </summary>
    private static State Broken(string error, bool unprotected = false) =>
        new(new PairSnapshot(Array.Empty<WindowsPair>(), true), error, unprotected);

    [SupportedOSPlatform("windows")]
    private static void Write(string path, string deviceId, PairSnapshot snapshot,
        ProtectedRecordFile.Access access)
    {
        // Because PairRow ignores WindowsDomain when it is null, a pair without a domain is
        // written with no domain field at all.
        var document = new Document(deviceId, snapshot.Pairs
            .Select(pair => new PairRow(pair.AccountKey, pair.Account.Sid, pair.Account.Name,
                pair.Given.UtcDateTime, pair.Renewed.UtcDateTime) { WindowsDomain = pair.Account.Domain })
            .ToArray());
        using var stream = new MemoryStream();
        JsonSerializer.Serialize(stream, document, Json);
        stream.WriteByte((byte)'\n');
        // GetBuffer can be longer than the bytes written, so only the first Length bytes are
        // passed on.
        ProtectedRecordFile.Replace(path, stream.GetBuffer().AsSpan(0, (int)stream.Length), access);
    }

    internal sealed record Mutation<T>(T Result, State? Before, bool Written, string? Error,
        bool Unprotected = false);

    private sealed record Document(string DeviceId, PairRow[] Pairs);

    private sealed record PairRow(string AccountKey, string WindowsSid, string WindowsUser,
        DateTime GivenUtc, DateTime RenewedUtc)
    {
        /// <summary>
        /// The order attributes fix the field order in the written file: key, SID, user, the
        /// optional domain, then the two times.
        /// </summary>
        [JsonPropertyOrder(0)] public string AccountKey { get; init; } = AccountKey;
        [JsonPropertyOrder(1)] public string WindowsSid { get; init; } = WindowsSid;
        [JsonPropertyOrder(2)] public string WindowsUser { get; init; } = WindowsUser;
        [JsonPropertyOrder(3), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? WindowsDomain { get; init; }
        [JsonPropertyOrder(4)] public DateTime GivenUtc { get; init; } = GivenUtc;
        [JsonPropertyOrder(5)] public DateTime RenewedUtc { get; init; } = RenewedUtc;
    }
}
