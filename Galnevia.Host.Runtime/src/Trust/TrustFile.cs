/*
 * Reads and rewrites the host's JSON record of trusted accounts and recently seen requests, and
 * uses it only when ProtectedRecordFile finds the file and its directory protected for the owner
 * and trusted SIDs. Every change follows one path: Change or an Editor takes the writer lock,
 * ChangeLocked reloads the record with Load, applies an edit function to the snapshot, trims the
 * seen rows, validates the result and calls Write, which sets the earlier contents aside before
 * replacing the file. Load checks that the record names this PC's device id, deserializes and
 * validates it, and binds entries that have no SID to local Windows accounts. When the stamp or
 * SHA-256 digest shows nothing changed, Load can reuse a cached State. Off Windows, no lock is
 * taken and an existing record is reported as unprotected.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galnevia.Host.Core;
using Galnevia.Protocol.Signaling;

namespace Galnevia.Host.Runtime.Trust;

/// <summary>
/// The record of trust on this PC, <c>trust.json</c> in the host's data directory.
///
/// The record is read and changed only while its protection holds. A record that cannot be read
/// or is not protected is reported as broken, and a change never overwrites it. Every read and
/// change goes through <see cref="ProtectedRecordFile"/>, and the protection of the directory is
/// checked again before anything is written.
/// </summary>
public static class TrustFile
{
    /// <summary>
    /// File name of the record, joined to the data directory by Load and Write; the kept copy and
    /// the lock file sit beside it.
    /// </summary>
    public const string Name = "trust.json";

    /// <summary>What the file held before this program started writing it.</summary>
    public const string BeforeVisibleName = "trust.json.before-visible";

    /// <summary>
    /// Name of the lock file in the data directory that ProtectedRecordFile.TryLock holds open for
    /// the whole of a change, so two writers cannot interleave their read, edit and write.
    /// </summary>
    private const string LockName = "trust.lock";

    /// <summary>Reported where the record cannot be protected.</summary>
    private const string PlatformIssue = "this platform does not protect the record of trust";

    /// <summary>
    /// Used both to deserialize Document in Load and to serialize it in Write, so the camel-case
    /// names it produces, such as deviceId and windowsSid, are the names Load and
    /// WrittenByThisVersion look for. With the strict defaults, a row that does not fit the record
    /// types fails to deserialize, and Load reports it as unreadable.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Strict)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// A whole but empty state with no digest or stamp. Load returns it when the file or its
    /// directory does not exist, so the first change starts from an empty list rather than
    /// refusing.
    /// </summary>
    private static readonly State Empty = new(new TrustSnapshot([], [], false), null);

    /// <summary>
    /// The most <c>seen</c> rows kept for one account.
    /// </summary>
    private const int MaxSeenPerAccount = 3;

    /// <summary>
    /// Reads through a fresh Editor, so the registration is looked up again on every call and an
    /// unenrolled PC reads as empty.
    /// </summary>
    public static TrustSnapshot Read(string dataDirectory)
        => new Editor(dataDirectory).Read();

    /// <summary>
    /// Adds an entry to the record of trust, or reports why it was not added.
    /// </summary>
    public static TrustAddOutcome Add(
        string dataDirectory,
        TrustEntry entry,
        DateTimeOffset now)
        => Change(
            dataDirectory,
            access: null,
            now,
            TrustAddOutcome.Broken,
            snapshot => AddEntry(snapshot, entry)).Result;

    /// <summary>
    /// Removes the entry for the account, scope and client, and returns it, or null if there
    /// was none.
    /// </summary>
    public static TrustEntry Remove(string dataDirectory, string accountKey, string scope, string clientKey, DateTimeOffset now)
        => Change(
            dataDirectory,
            access: null,
            now,
            FailedRemoval,
            snapshot => RemoveEntry(snapshot, accountKey, scope, clientKey)).Result.Entry;

    /// <summary>
    /// Records that an account was seen, so the page has its names even when it is not on the
    /// list. This is best-effort: a failure is not reported.
    /// </summary>
    public static void NoteSeen(string dataDirectory, TrustSeen seen, DateTimeOffset now)
        => Change(dataDirectory, access: null, now, false, snapshot => (RecordSeen(snapshot, seen), true));

    /// <summary>
    /// Whether the file at the path is protected as a record of trust.
    /// </summary>
    public static bool CheckProtected(string path, string dataDirectory)
        => CheckProtected(path, dataDirectory, trustedSids: null);

    /// <summary>
    /// Null trusted SIDs fall back to those of this process's Windows account. Off Windows,
    /// ProtectionIssue always reports the platform issue, so the answer is false.
    /// </summary>
    internal static bool CheckProtected(string path, string dataDirectory, IReadOnlySet<SecurityIdentifier>? trustedSids)
        => ProtectionIssue(path, dataDirectory, trustedSids) is null;

    /// <summary>
    /// The trusted set is the Windows trusted SIDs plus the given user, who is also the owner, so
    /// files that user owns pass the protection checks.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static Access AccessForTests(SecurityIdentifier user)
        => new(user, new HashSet<SecurityIdentifier>(WindowsAccess.TrustedSids) { user });

    /// <summary>
    /// The record as loaded: its snapshot, the digest of its contents, and any issue found.
    /// </summary>
    internal sealed record State(TrustSnapshot Snapshot, string? Digest = null, string? Error = null, bool Unprotected = false, bool RegistrationMismatch = false, Binding? Binding = null)
    {
        /// <summary>
        /// Settable so that Load can refresh the stamp of a cached state whose contents hash the
        /// same, without building a new state.
        /// </summary>
        internal ProtectedRecordFile.Stamp? Stamp { get; set; }

        /// <summary>
        /// False only for states made by Broken; a registration mismatch or an empty state still
        /// counts as whole.
        /// </summary>
        internal bool IsWhole => !Snapshot.Broken;
    }

    /// <summary>
    /// Trusted entries whose Windows account could not be resolved when the record was read.
    /// </summary>
    internal sealed record Binding(IReadOnlyList<string> Unresolved);

    /// <summary>
    /// Result is the edit's report or the caller's failed value. Written is null whenever nothing
    /// was written, and Error carries the reason a change was refused or failed.
    /// </summary>
    internal sealed record Mutation<T>(T Result, State Before, State? Written, string? Error, bool Unprotected = false);

    /// <summary>
    /// Holds the open lock stream for as long as the writer lives, with the access it was taken
    /// for; disposing it closes the stream and so ends the change.
    /// </summary>
    internal sealed record Writer(FileStream Handle, Access Permissions) : IDisposable
    {
        public void Dispose() => Handle.Dispose();
    }

    /// <summary>
    /// The access a writer of the record of trust works with, and how it finds a local Windows
    /// account by name.
    /// </summary>
    internal sealed record Access(SecurityIdentifier Owner, IReadOnlySet<SecurityIdentifier> TrustedSids) : ProtectedRecordFile.Access(Owner, TrustedSids)
    {
        /// <summary>
        /// Looks up a local Windows account by user name for Bind; init lets it be replaced so the
        /// lookup need not touch the real machine.
        /// </summary>
        internal Func<string, WindowsAccount?> FindLocalAccount { get; init; } = LocalWindowsAccounts.Find;
    }

    /// <summary>
    /// The access of the records in the data directory, created once on first use.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static class WindowsPermissions
    {
        /// <summary>
        /// Kept in its own nested class so this initializer, which makes Windows SIDs, runs only
        /// when WindowsAccess is first used, after an OperatingSystem.IsWindows
        /// check has passed.
        /// </summary>
        internal static readonly Access Access = new(ProtectedRecordFile.WindowsAccess.Owner, ProtectedRecordFile.WindowsAccess.TrustedSids);
    }

    [SupportedOSPlatform("windows")]
    private static Access WindowsAccess => WindowsPermissions.Access;

    /// <summary>
    /// Works for one registration: the device id is read once when the editor is made, and every
    /// change checks it again under the lock before writing.
    /// </summary>
    public sealed class Editor
    {
        private readonly string _directory;
        private readonly Access? _access;
        /// <summary>
        /// Null when the PC had no registration when the editor was made; reads then return Empty
        /// and changes throw.
        /// </summary>
        private readonly string? _deviceId;

        public Editor(string dataDirectory) : this(dataDirectory, null)
        {
        }

        /// <summary>
        /// A null access means this process's Windows access, which Load and TryAcquire choose
        /// later.
        /// </summary>
        internal Editor(string dataDirectory, Access? access)
        {
            ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
            _directory = dataDirectory;
            _access = access;

            // Reads the registration without the lock, which is why Edit compares it again once
            // the lock is held.
            var config = ReadConfig(dataDirectory);
            _deviceId = config?.DeviceId;
            Options = config?.Options;
        }

        /// <summary>
        /// Taken from the same registration read and not refreshed afterwards.
        /// </summary>
        public HostConfigOptions? Options { get; }

        public TrustSnapshot Read()
            => Read(out _);

        /// <summary>
        /// Reads the record. If it is not protected, its entries are absent and the issue is
        /// reported.
        /// </summary>
        public TrustSnapshot Read(out string? protectionIssue)
        {
            // Passing throwOnAccessDenied makes access denial throw here instead of being reported
            // as an unprotected record.
            var result = _deviceId is null ? Empty : Load(_directory, _deviceId, _access, throwOnAccessDenied: true);
            // Only protection issues are passed out; a record that is protected but unreadable
            // comes back as a broken snapshot with no issue.
            protectionIssue = result.Unprotected ? result.Error : null;
            return result.Snapshot;
        }

        public TrustSnapshot ReadForChange()
            => ReadForChange(out _);

        /// <summary>
        /// Acquires the changer lock before reading. An unreadable record is returned so
        /// that the caller can explain what a change would replace; an unprotected one is
        /// returned in the same way, but a change will not rewrite it.
        /// </summary>
        public TrustSnapshot ReadForChange(out string? protectionIssue)
        {
            // While the lock is held, no change can be half done during the read. The lock is
            // released when this method returns, so a later change must go through Edit, which
            // takes the lock again.
            using var writer = Acquire();
            return Read(out protectionIssue);
        }

        /// <summary>
        /// Adds the entry only if it matches a seen row, and returns null when it does not.
        /// Writes nothing if another PC has taken this one's place since the editor was made.
        /// </summary>
        public TrustAddOutcome? AddFromSeen(TrustEntry entry, DateTimeOffset now)
            => Edit<TrustAddOutcome?>(now, snapshot =>
            {
                // The entry must match a seen row in account key, client key, account and client,
                // so only an account and client already recorded as seen can be added this way.
                if (!snapshot.Seen.Any(seen => seen.AccountKey == entry.AccountKey && seen.ClientKey == entry.ClientKey && seen.Account == entry.Account && seen.Client == entry.Client))
                    return (snapshot, null);

                // Returning the unchanged snapshot above makes ChangeLocked write nothing.
                // AddEntry may also return the snapshot unchanged, with AlreadyThere or Full.
                var (edited, outcome) = AddEntry(snapshot, entry);
                return (edited, outcome);
            });

        /// <summary>
        /// Removes the entry if it is on the list, and returns null otherwise. Refuses if another
        /// PC's registration has taken this one's place.
        /// </summary>
        public TrustEntry? Remove(TrustEntry entry, DateTimeOffset now)
            => Edit(now, snapshot => snapshot.Trusted.Contains(entry)
                ? (RemoveEntry(snapshot, entry.AccountKey, entry.Scope, entry.ClientKey).Item1, entry)
                : (snapshot, null));

        /// <summary>
        /// Throws rather than returning null, so each public Editor method fails with the reason.
        /// TryAcquire is asked to throw on access denial instead of reporting it.
        /// </summary>
        private Writer Acquire()
        {
            if (_deviceId is null)
                throw new IOException("This PC is not enrolled.");

            return TryAcquire(_directory, _access, out var error, out _, throwOnAccessDenied: true)
                ?? throw new IOException($"The record of trust could not be changed: {error}");
        }

        /// <summary>
        /// Every Editor change goes through here with default(T) as the failed value. A refused
        /// edit and an edit with nothing to do both give null, and failures are told apart by the
        /// exceptions below.
        /// </summary>
        private T Edit<T>(DateTimeOffset now, Func<TrustSnapshot, (TrustSnapshot Edited, T Report)> edit)
        {
            using var writer = Acquire();

            // Under the lock, check that the registration is still the one this editor was made
            // for, so the record is not rewritten for another PC that has taken this one's place.
            var config = ReadConfig(_directory);
            // _deviceId is non-null here, since Acquire throws otherwise. A removed registration
            // gives a null id, which also counts as a change.
            if (config?.DeviceId != _deviceId)
                throw new IOException("The registration of this PC changed. Run the command again.");

            // The Writer from Acquire is passed in, so the load, the directory check and the write
            // all happen under this one lock.
            var mutation = ChangeLocked(_directory, _deviceId!, writer, now, default(T)!, edit, throwOnAccessDenied: true);
            var before = mutation.Before;
            // A broken record is never rewritten: ChangeLocked returns it untouched, and here the
            // caller is told whether it was unprotected or unreadable.
            if (before is not null && before.Snapshot is { Broken: true })
                throw new IOException(before.Unprotected
                    ? $"The record of trust is not protected: {before.Error}"
                    : $"The record of trust cannot be read: {Path.Combine(_directory, Name)}");

            // Any other refusal, such as an unprotected directory or an edit that fails IsValid,
            // also surfaces as an exception.
            if (mutation.Error is { } error)
                throw new IOException($"The record of trust could not be changed: {error}");

            return mutation.Result;
        }
    }

    /// <summary>
    /// The failed value for the public Remove, whose caller sees only its null Entry.
    /// </summary>
    internal static readonly TrustRemoval FailedRemoval = new(TrustRemoveOutcome.Failed, null);

    /// <summary>
    /// Changes the record under the writer lock. Nothing is changed if this PC is not enrolled.
    /// </summary>
    internal static Mutation<T> Change<T>(string directory, Access? access, DateTimeOffset now, T failed, Func<TrustSnapshot, (TrustSnapshot Edited, T Result)> edit)
    {
        // Enrollment is checked before the lock, so an unenrolled PC takes no lock at all.
        var config = ReadConfig(directory);
        if (config is null)
            return new(failed, null!, null, "This PC is not enrolled.");

        // Without throwOnAccessDenied, TryAcquire reports access denial as an error, so the static
        // changes fail quietly through the Mutation.
        using var writer = TryAcquire(directory, access, out var error, out var unprotected);
        // When the lock cannot be taken, Before is null, so callers of Change read only Result.
        return writer is null
            ? new(failed, null!, null, error, unprotected)
            : ChangeLocked(directory, config.DeviceId, writer, now, failed, edit);
    }

    private static HostConfig? ReadConfig(string directory)
    {
        // Only a missing file or directory means not enrolled; any other failure, and the reading
        // itself, are left to HostConfig.Load.
        try
        {
            // Only checks that the registration exists; HostConfig.Load reads it.
            _ = File.GetAttributes(HostConfig.GetPath(directory));
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        return HostConfig.Load(directory);
    }

    /// <summary>
    /// Reads the record and checks that it belongs to <paramref name="deviceId"/>. A cached
    /// state is returned while the file's stamp or digest is unchanged.
    /// </summary>
    internal static State Load(string directory, string deviceId, Access? access, State? cached = null, bool checkContents = false, bool throwOnAccessDenied = false)
    {
        var path = Path.Combine(directory, Name);
        ProtectedRecordFile.Stamp? stamp = null;
        string? digest = null;

        try
        {
            // Off Windows the record is never read. An existing file reports either the platform
            // issue or that it is a reparse point or directory, while a missing one throws and is
            // caught below as Empty.
            if (!OperatingSystem.IsWindows())
            {
                var reason = ProtectedRecordFile.IsReparsePointOrDirectory(File.GetAttributes(path))
                    ? "the file is a reparse point or a directory"
                    : PlatformIssue;
                return Broken(reason, unprotected: true);
            }

            // OpenChecked checks the protection of the file and its directory against the trusted
            // SIDs. If they fail, it returns a null stream with the reason; opened is the stamp of
            // the open file.
            using var stream = ProtectedRecordFile.OpenChecked(path, directory, (access ?? WindowsAccess).TrustedSids, out var opened, out var issue);
            if (stream is null)
                return Broken(issue!, unprotected: true);

            stamp = opened;
            // Without checkContents, an unchanged stamp returns the cached state without reading
            // the bytes. ChangeLocked always passes checkContents, so a change never relies on the
            // stamp alone.
            if (!checkContents && (cached is null ? stamp is null : cached.Stamp == stamp))
                return cached!;

            using var content = new MemoryStream();
            stream.CopyTo(content);
            // GetBuffer avoids a copy, but its array may be longer than the data, so it is cut to
            // Length.
            Memory<byte> bytes = content.GetBuffer().AsMemory(0, (int)content.Length);

            // The digest covers the exact bytes, just as Write hashes what it writes. Reloading a
            // file this process has just written therefore matches the returned state's digest and
            // reuses that state.
            digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes.Span));
            if (cached?.Digest == digest)
            {
                cached.Stamp = stamp;
                return cached;
            }

            // Duplicate property names are rejected, so a record cannot carry two different values
            // for one field.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { AllowDuplicateProperties = false });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Broken("the record of trust cannot be read", stamp, digest);

            // Another PC's registration may have taken over this directory between reading
            // the config and reading this file. A record for another PC, or one that names
            // no PC, is reported as a mismatch.
            if (!root.TryGetProperty("deviceId", out var owner) || owner.ValueKind == JsonValueKind.Null || owner.ValueKind == JsonValueKind.String && owner.GetString() != deviceId)
                return new(new TrustSnapshot([], [], false), digest, RegistrationMismatch: true) { Stamp = stamp };

            // Any deviceId that is not a string or null reaches this point, and deserializing it
            // into the string property fails as a JsonException.
            var parsed = JsonSerializer.Deserialize<Document>(root, Json);
            // Null rows are rejected, as are times with no zone. Those deserialize with an
            // unspecified kind, and ToUniversalTime below would treat them as local time.
            if (parsed is null || parsed.Trusted.Any(entry => entry is null || entry.GivenUtc.Kind == DateTimeKind.Unspecified) || parsed.Seen.Any(entry => entry is null || entry.AtUtc.Kind == DateTimeKind.Unspecified))
                return Broken("the record of trust cannot be read", stamp, digest);

            // Times are converted to UTC before TrustEntry gets them; each row's own Legacy, SID
            // and domain are carried over unchanged for Bind to check.
            var entries = parsed.Trusted.Select(entry => new TrustEntry(entry.AccountKey, entry.Account, entry.Client, entry.ClientKey, entry.WindowsUser, entry.How, entry.GivenUtc.ToUniversalTime(), entry.Scope, entry.WindowsSid, entry.WindowsDomain, entry.Legacy)).ToArray();
            // Bind rewrites entries in place, so the snapshot built below already holds the
            // resolved SIDs and legacy marks.
            var binding = Bind(entries, (access ?? WindowsAccess).FindLocalAccount);

            var seen = parsed.Seen.Select(entry => new TrustSeen(entry.AccountKey, entry.Account, entry.Client, entry.ClientKey, entry.Purpose, entry.Outcome, entry.AtUtc.ToUniversalTime())).ToArray();
            var whole = new TrustSnapshot(Array.AsReadOnly(entries), Array.AsReadOnly(seen), false);
            // Validation comes after binding, so an entry without a SID passes HasValidAccount
            // only because Bind has marked it legacy; a domain left on such an entry still fails.
            if (!IsValid(whole))
                return Broken("the record of trust cannot be read", stamp, digest);

            // Rows beyond three for an account are dropped from the snapshot only; the file is
            // trimmed the next time a change writes it. When nothing was dropped, the whole
            // snapshot is reused.
            var kept = LimitSeenPerAccount(seen).ToArray();
            var snapshot = kept.Length == seen.Length
                ? whole
                : whole with { Seen = Array.AsReadOnly(kept) };

            return new State(snapshot, digest, Binding: binding) { Stamp = stamp };
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or missing directory is an empty, whole record.
            return Empty;
        }
        catch (JsonException)
        {
            // Covers malformed JSON and rows that do not fit the record types. The stamp and
            // digest are kept so the state still identifies the file.
            return Broken("the record of trust cannot be read", stamp, digest);
        }
        catch (UnauthorizedAccessException ex) when (!throwOnAccessDenied)
        {
            // With throwOnAccessDenied unset, denial counts as an unprotected record, so a change
            // will not rewrite it.
            return Broken($"the security of the record cannot be read: {ex.Message}", unprotected: true);
        }
        catch (IOException ex)
        {
            // Other I/O failures give a broken state that is not marked unprotected.
            return Broken($"the record of trust cannot be read: {ex.Message}");
        }
    }

    /// <summary>
    /// Takes the writer lock, or returns null with the reason it could not be taken.
    /// </summary>
    internal static Writer? TryAcquire(string directory, Access? access, out string? error, out bool unprotected, bool throwOnAccessDenied = false)
    {
        // Off Windows no lock is taken, and the caller is told the record is unprotected.
        if (!OperatingSystem.IsWindows())
        {
            error = PlatformIssue;
            unprotected = true;
            return null;
        }

        access ??= WindowsAccess;
        // The returned Writer keeps the access it was taken with, so ChangeLocked loads, checks
        // and writes against the same owner and trusted SIDs.
        var stream = ProtectedRecordFile.TryLock(directory, LockName, access, out error, out unprotected, throwOnAccessDenied);
        return stream is null ? null : new Writer(stream, access);
    }

    internal static Mutation<T> ChangeLocked<T>(
        string directory,
        string deviceId,
        Writer writer,
        DateTimeOffset now,
        T failed,
        Func<TrustSnapshot, (TrustSnapshot Edited, T Result)> edit,
        bool throwOnAccessDenied = false,
        State? cached = null,
        bool persistBinding = false)
    {
        // Callers reach here only with a Writer, and TryAcquire gives one only on Windows.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();

        // Reloaded under the lock with checkContents, so the edit always starts from what the file
        // holds now; a cached state is reused only if its digest still matches.
        var before = Load(directory, deviceId, writer.Permissions, cached, checkContents: true, throwOnAccessDenied: throwOnAccessDenied);
        try
        {
            // The directory's protection is checked before any write, even when the edit would
            // change nothing; a failure here is reported as unprotected.
            var directoryIssue = ProtectedRecordFile.DirectoryIssue(directory, writer.Permissions.TrustedSids);
            if (directoryIssue is not null)
                return new(failed, before, null, directoryIssue, Unprotected: true);

            // A broken record is returned untouched with no error of its own; the caller reads the
            // reason from Before.
            if (before.Snapshot.Broken)
                return new(failed, before, null, null);

            var (edited, result) = edit(before.Snapshot);
            // Edits signal no change by returning the very same snapshot. A new snapshot is
            // written even if its values are equal, so RecordSeen always causes a write.
            if (ReferenceEquals(edited, before.Snapshot))
            {
                // Nothing changed, so there is nothing to write, unless the binding made
                // while loading is to be written back.
                if (!persistBinding || before.Binding is null)
                    return new(result, before, null, null);
            }

            // Seen rows older than TrustRules.SeenFor are dropped, and only the newest
            // thirty are kept, which is three rows for each of ten accounts.
            var seenSurvives = edited.Seen.Where(entry => now - entry.At <= TrustRules.SeenFor);
            // Sorting by At, newest first, puts the newest rows first in the file, whatever order
            // the edit left them in. The cap of thirty matches the one IsValid enforces, so this
            // trimming cannot make a valid edit fail.
            edited = edited with
            {
                Seen = Array.AsReadOnly(LimitSeenPerAccount(seenSurvives)
                    .OrderByDescending(entry => entry.At)
                    .Take(30)
                    .ToArray()),
            };

            // Validation runs on the trimmed snapshot, so an edit that breaks a rule, such as a
            // duplicate key, is refused and the file stays as it was.
            if (!IsValid(edited))
                return new(failed, before, null, "the change does not make a valid record of trust");

            // Write returns the new state, with its digest and stamp, which a caller may pass back
            // as cached for the next change.
            var written = Write(Path.Combine(directory, Name), deviceId, edited, writer.Permissions);
            return new(result, before, written, null);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException && !throwOnAccessDenied)
        {
            // Before is still returned, so the caller can see what the file held when the change
            // failed.
            return new(failed, before, null, ex.Message);
        }
    }

    internal static (TrustSnapshot Edited, TrustAddOutcome Outcome) AddEntry(TrustSnapshot snapshot, TrustEntry entry)
    {
        // Two entries with the same key count as the same trust, whatever their other fields hold.
        var key = TrustRules.KeyOf(entry);

        // Returning the same snapshot tells ChangeLocked not to write.
        if (snapshot.Trusted.Any(existing => TrustRules.KeyOf(existing) == key))
            return (snapshot, TrustAddOutcome.AlreadyThere);

        // At fifty entries the list is full; IsValid enforces the same limit on load.
        if (snapshot.Trusted.Count >= 50)
            return (snapshot, TrustAddOutcome.Full);

        // A new array is built, so the loaded snapshot is never changed in place.
        return (snapshot with
        {
            Trusted = Array.AsReadOnly([.. snapshot.Trusted, entry]),
        }, TrustAddOutcome.Added);
    }

    /// <summary>
    /// Removes the entry with the key of the account, scope and client.
    /// </summary>
    internal static (TrustSnapshot Edited, TrustRemoval Outcome) RemoveEntry(TrustSnapshot snapshot, string accountKey, string scope, string clientKey)
    {
        // With entries for two keys, asking for the account, scope and client of the second
        // removes only that entry and returns it. A key that matches nothing returns the same
        // snapshot with NotThere.
        var key = TrustRules.KeyOf(accountKey, scope, clientKey);
        // IsValid keeps trusted keys unique, so at most one entry can match.
        var removed = snapshot.Trusted.FirstOrDefault(entry => TrustRules.KeyOf(entry) == key);

        if (removed is not null)
            return (snapshot with
            {
                Trusted = Array.AsReadOnly([.. snapshot.Trusted.Where(entry => entry != removed)]),
            }, new TrustRemoval(TrustRemoveOutcome.Removed, removed));

        return (snapshot, new TrustRemoval(TrustRemoveOutcome.NotThere, null));
    }

    /// <summary>
    /// Keeps only the latest seen row for each account and client, with the new one first.
    /// </summary>
    internal static TrustSnapshot RecordSeen(TrustSnapshot snapshot, TrustSeen seen)
        => snapshot with
        {
            Seen = snapshot.Seen
                .Where(existing => existing.AccountKey != seen.AccountKey || existing.ClientKey != seen.ClientKey)
                .Prepend(seen)
                .ToArray(),
        };

    private static IEnumerable<TrustSeen> LimitSeenPerAccount(IEnumerable<TrustSeen> seen)
    {
        // Materialized once, since the rows are enumerated twice: once to group and once to
        // filter.
        var entries = seen.ToArray();
        // The rows beyond the limit for each account are collected first and then left out,
        // so the remaining rows keep their order.
        var excess = entries
            .GroupBy(entry => entry.AccountKey, StringComparer.Ordinal)
            .SelectMany(group => group.OrderByDescending(entry => entry.At).Skip(MaxSeenPerAccount))
            .ToHashSet();

        // For example, an account with rows at times 1, 2, 3 and 4 loses the row at time 1, and
        // the rest keep their places among other accounts' rows.
        return entries.Where(entry => !excess.Contains(entry));
    }

    /// <summary>
    /// Every broken state carries an empty, broken snapshot, so no entries from a bad record are
    /// used; the stamp and digest still identify the file when they are known.
    /// </summary>
    internal static State Broken(string error, ProtectedRecordFile.Stamp? stamp = null, string? digest = null, bool unprotected = false)
        => new(new TrustSnapshot([], [], true), digest, error, unprotected) { Stamp = stamp };

    /// <summary>
    /// Resolves the Windows account of each entry that has no SID and is not legacy. Such
    /// entries are marked legacy either way, and those Windows could not place are listed in
    /// the binding. Null if no entry needed binding.
    /// </summary>
    private static Binding? Bind(TrustEntry[] entries, Func<string, WindowsAccount?> find)
    {
        // Stays null until an entry fails to resolve; when nothing fails, the Binding gets an
        // empty list instead.
        List<string>? unresolved = null;
        // Records whether any entry needed binding at all, which decides between returning a
        // Binding and returning null.
        var any = false;
        for (var n = 0; n < entries.Length; n++)
        {
            var entry = entries[n];
            // Entries that have a SID or are already marked legacy are left as they are.
            if (entry.WindowsSid is not null || entry.Legacy)
                continue;

            any = true;
            WindowsAccount? found;
            // A lookup that throws a system exception is treated as not found rather than failing
            // the load.
            try { found = find(entry.WindowsUser); }
            catch (SystemException) { found = null; }

            // Only a found account whose SID passes WindowsAccounts.IsSid binds the entry.
            if (found?.Sid is { } sid && WindowsAccounts.IsSid(sid))
            {
                // A blank domain is stored as null, so HasValidAccount accepts the bound entry.
                entries[n] = entry with
                {
                    WindowsSid = sid,
                    WindowsDomain = string.IsNullOrWhiteSpace(found.Domain) ? null : found.Domain,
                    Legacy = true,
                };
            }
            else
            {
                // Marked legacy even when unresolved, so the entry stays valid without a SID; its
                // account key is listed for the caller.
                entries[n] = entry with { Legacy = true };
                (unresolved ??= []).Add(entry.AccountKey);
            }
        }

        // For example, three entries of which two lack a SID, with one of those not found, give a
        // Binding listing that one key. A record where every entry already had a SID gives null.
        return any ? new(unresolved?.AsReadOnly() ?? (IReadOnlyList<string>)[]) : null;
    }

    /// <summary>
    /// A Windows entry is either bound to a valid SID, with a non-blank domain if it has one,
    /// or a legacy record without a domain; a half record cannot be interpreted either way.
    /// </summary>
    private static bool HasValidAccount(TrustEntry entry)
        => entry.WindowsSid is not null
            ? WindowsAccounts.IsSid(entry.WindowsSid)
                && (entry.WindowsDomain is null || !string.IsNullOrWhiteSpace(entry.WindowsDomain))
            : entry.Legacy && entry.WindowsDomain is null;

    /// <summary>
    /// Used both on load and before every write, so a record this program writes reads back as
    /// valid. Trusted entries must have unique keys, and seen rows must have unique account and
    /// client pairs.
    /// </summary>
    private static bool IsValid(TrustSnapshot snapshot)
        => snapshot.Trusted.Count <= 50
            && snapshot.Seen.Count <= 30
            && snapshot.Trusted.All(entry => ValidKeys(entry.AccountKey, entry.ClientKey)
                && entry.Account is not null
                && entry.Client is not null
                && !string.IsNullOrWhiteSpace(entry.WindowsUser)
                && entry.How is "asked" or "owner" or "local"
                && TrustScopes.IsKnown(entry.Scope)
                && HasValidAccount(entry))
            && snapshot.Seen.All(entry => ValidKeys(entry.AccountKey, entry.ClientKey)
                && entry.Account is not null
                && entry.Client is not null
                && entry.Purpose is not null
                && entry.Outcome is "allowed" or "declined" or "refused" or "trusted" or "trust-given")
            && snapshot.Trusted.Select(TrustRules.KeyOf).Distinct().Count() == snapshot.Trusted.Count
            && snapshot.Seen.Select(entry => (entry.AccountKey, entry.ClientKey)).Distinct().Count() == snapshot.Seen.Count;

    /// <summary>
    /// The client key must be exactly 32 characters and also pass TrustRules.IsAccountKey; a null
    /// client key fails.
    /// </summary>
    private static bool ValidKeys(string accountKey, string? clientKey)
        => TrustRules.IsAccountKey(accountKey) && clientKey is { Length: 32 } && TrustRules.IsAccountKey(clientKey);

    [SupportedOSPlatform("windows")]
    private static State Write(string path, string deviceId, TrustSnapshot snapshot, Access access)
    {
        // The device id goes into every record written, and Load checks it against the
        // registration.
        var document = new Document(
            deviceId,
            snapshot.Trusted.Select(entry => new TrustedRow(entry.AccountKey, entry.Account, entry.Client, entry.ClientKey, entry.WindowsUser, entry.How, entry.Given.UtcDateTime, entry.Scope, entry.WindowsSid, entry.WindowsDomain, entry.Legacy)).ToArray(),
            snapshot.Seen.Select(entry => new SeenRow(entry.AccountKey, entry.Account, entry.Client, entry.ClientKey, entry.Purpose, entry.Outcome, entry.At.UtcDateTime)).ToArray());

        using var content = new MemoryStream();
        JsonSerializer.Serialize(content, document, Json);
        // The trailing newline is part of the bytes hashed and written below.
        content.WriteByte((byte)'\n');

        // Only the used length of the buffer is hashed and written.
        Span<byte> bytes = content.GetBuffer().AsSpan(0, (int)content.Length);
        var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        // Keep the earlier contents aside while the old file is still in place, then
        // replace it.
        KeepBeforeVisible(path, access);

        // The stamp comes from ProtectedRecordFile.Replace, so the returned state matches the file
        // as it now is on disk.
        return new State(snapshot, digest) { Stamp = ProtectedRecordFile.Replace(path, bytes, access) };
    }

    /// <summary>
    /// Keeps what the file holds before this program's first write, without overwriting the
    /// copy with a record this version wrote. Its file name says it is set aside, so it is not
    /// read as trust anywhere.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void KeepBeforeVisible(string path, Access access)
    {
        // The kept copy lives beside the record, in the same directory.
        var backup = Path.Combine(Path.GetDirectoryName(path)!, BeforeVisibleName);

        byte[] prior;
        try
        {
            // The share flags let this read succeed alongside other handles that share the file
            // for reading, writing or deletion.
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            prior = copy.ToArray();
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return; // nothing to keep
        }

        // What the file holds now was written by this program, so the copy already set
        // aside is the one to keep. This check reads only this version's own markers,
        // rather than trying to recognise a record of any other shape; a record with no
        // trusted rows carries no marker, so it is not kept over an existing copy.
        if (WrittenByThisVersion(prior) || File.Exists(backup) && HoldsNoTrust(prior))
            return;

        // A sibling temporary file receives the copy first, so the move below only ever replaces
        // the kept copy whole.
        var replacement = new FileInfo(backup + ".~new");
        // Removes a temporary left by an interrupted run, since CreateNew below fails if the file
        // exists.
        File.Delete(replacement.FullName);

        try
        {
            // Created with the security that ProtectedRecordFile gives new record files for this
            // access.
            using (var output = replacement.Create(FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, ProtectedRecordFile.NewFileSecurity(access)))
            {
                output.Write(prior);
                // Flushed to disk before the move, so the kept copy is complete once it has its
                // final name.
                output.Flush(flushToDisk: true);
            }
            File.Move(replacement.FullName, backup, overwrite: true);
        }
        finally
        {
            // After a successful move there is nothing to delete. After a failure the partial
            // temporary is removed, and a failure to remove it is ignored so the original
            // exception is not replaced.
            try { File.Delete(replacement.FullName); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static string? ProtectionIssue(string path, string directory, IReadOnlySet<SecurityIdentifier>? trustedSids)
    {
        if (!OperatingSystem.IsWindows())
            return PlatformIssue;

        // Null trusted SIDs fall back to those of this process's Windows account.
        return ProtectedRecordFile.ProtectionIssue(path, directory, trustedSids ?? WindowsAccess.TrustedSids);
    }

    /// <summary>
    /// Checks a security descriptor by the rules of <see cref="ProtectedRecordFile"/>.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static string? DescriptorIssue(RawSecurityDescriptor descriptor, IReadOnlySet<SecurityIdentifier> trustedSids, bool directory)
        => ProtectedRecordFile.DescriptorIssue(descriptor, trustedSids, directory);

    // Only a trusted row carrying windowsSid, windowsDomain or legacy counts as a marker.
    // After Load's binding, every entry has a SID or has Legacy set, so each row Write
    // emits carries one of them. Content that is not JSON counts as another shape, and
    // that content is kept.
    private static bool WrittenByThisVersion(byte[] content)
        => TrustedRowsAre(content, trusted => trusted.EnumerateArray().Any(row => row.ValueKind == JsonValueKind.Object
            && (row.TryGetProperty("windowsSid", out _) || row.TryGetProperty("windowsDomain", out _) || row.TryGetProperty("legacy", out _))));

    private static bool HoldsNoTrust(byte[] content)
        => TrustedRowsAre(content, trusted => trusted.GetArrayLength() == 0);

    /// <summary>
    /// Whether the content is a JSON object whose "trusted" array passes the test; false for any
    /// other content.
    /// </summary>
    private static bool TrustedRowsAre(byte[] content, Func<JsonElement, bool> test)
    {
        try
        {
            using var document = JsonDocument.Parse(content);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("trusted", out var trusted)
                && trusted.ValueKind == JsonValueKind.Array
                && test(trusted);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The shape on disk. The Json options camel-case its names, so the properties are deviceId,
    /// trusted and seen.
    /// </summary>
    private sealed record Document(
        string DeviceId,
        TrustedRow[] Trusted,
        SeenRow[] Seen);

    /// <summary>
    /// A null SID or domain and a false Legacy are left out when writing, so an entry without them
    /// is written with no such properties.
    /// </summary>
    private sealed record TrustedRow(
        string AccountKey,
        string? Account,
        string? Client,
        string? ClientKey,
        string WindowsUser,
        string? How,
        DateTime GivenUtc,
        string Scope,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WindowsSid = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WindowsDomain = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Legacy = false);

    /// <summary>
    /// AtUtc holds the time in UTC; Load rejects a value whose kind is unspecified.
    /// </summary>
    private sealed record SeenRow(
        string AccountKey,
        string? Account,
        string? Client,
        string? ClientKey,
        string? Purpose,
        string? Outcome,
        DateTime AtUtc);
}
