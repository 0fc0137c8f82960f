/*
 * Wraps the bundled OpenSSH server: it reads the endpoint file the server publishes to report its
 * port, host key and keys-only port, and takes public keys out of per-user authorised-keys files
 * while keeping a JSON record of which account, client and trust each key was put in place for.
 * From that record and its per-account source addresses it regenerates a separate set of files for
 * the keys-only port, each line restricted to one address by a from= option. Every read or change
 * of the record, the user key files and the keys-only files happens under one lock. A removal
 * changes the key file first, then reconciles the addresses, rewrites the keys-only files and
 * saves the record last. It also decides local administrator rights from the Windows list of an
 * account's local groups.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galnevia.Host.Platform.Sessions;
using Galnevia.Host.Runtime.Tunnels;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// The bundled OpenSSH server: queries it through the endpoint file it
/// publishes, and installs and takes keys away by adding and removing their
/// authorised-keys files.
/// </summary>
internal sealed partial class SshServerAdapter : ISshServer
{
    /// <summary>
    /// Most marks the record keeps. Far beyond what several clients per account
    /// hold keys for.
    /// </summary>
    private const int MaxMarks = 500;

    /// <summary>
    /// Flag for NetUserGetLocalGroups that also returns the local groups the account belongs to
    /// through a global group.
    /// </summary>
    private const uint IncludeIndirectGroups = 1;

    /// <summary>The reason the record of the keys can refuse a change.</summary>
    private const string MarksUnreadable = "the record of the keys of other accounts cannot be read";

    /// <summary>The reason the right to run controls cannot be decided.</summary>
    private const string NoConsoleUser = "nobody is signed in at the PC: name the user";

    /// <summary>
    /// Root under which SshServerLayout places the endpoint file, the key files and the record.
    /// </summary>
    private readonly string _dataDirectory;
    private readonly ILogger _logger;
    /// <summary>
    /// Supplies the console user's name when set; when null, the signed-in session is asked through
    /// ConsoleAccount.
    /// </summary>
    private readonly Func<string>? _consoleUser;

    /// <summary>
    /// Frees the buffer NetUserGetLocalGroups allocates; it must be called once for every non-zero
    /// buffer it returns.
    /// </summary>
    [LibraryImport("netapi32.dll")]
    private static partial uint NetApiBufferFree(nint buffer);

    /// <summary>
    /// With level 0 the buffer holds an array of entries that each hold a single pointer to a
    /// UTF-16 group name, which is how IsAdministrator reads it.
    /// </summary>
    [LibraryImport("netapi32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint NetUserGetLocalGroups(
        string? server, string account, uint level, uint flags, out nint buffer,
        uint preferredMaximumLength, out int entriesRead, out int totalEntries);

    /// <summary>
    /// Directory of the per-user authorised-keys files that the removals edit.
    /// </summary>
    private string KeysDirectory => SshServerLayout.AuthorizedKeysDirectory(_dataDirectory);

    /// <summary>
    /// Directory of the files the keys-only port reads; these are generated and may be deleted and
    /// rebuilt at any time.
    /// </summary>
    private string AskedKeysDirectory => SshServerLayout.AskedKeysDirectory(_dataDirectory);

    /// <summary>
    /// The record lives in the data directory, not beside the key files, so the directory scan in
    /// AskedKeyFiles never sees it.
    /// </summary>
    private string MarksPath => Path.Combine(
        SshServerLayout.DataDirectory(_dataDirectory), "asked-keys.json");

    /// <summary>
    /// Web defaults give camelCase names; the two Respect options make a null in a non-nullable
    /// field, or a missing required constructor argument, throw JsonException, which
    /// TryReadMarksFile turns into an unreadable record.
    /// </summary>
    private static readonly JsonSerializerOptions MarksJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    // The keys file, its record and the files of the keys-only port are written
    // by different operations (marking, removing, reconciling addresses);
    // they are changed under this lock so reads never mix two of the writes.
    private readonly object _keys = new();

    /// <summary>
    /// Brings the record, the files of the keys-only port and the source
    /// addresses to a consistent state as the service starts.
    /// </summary>
    /// <remarks>
    /// Other operations reconcile the files again as they happen, but
    /// leftovers of an earlier run are removed here, before the first
    /// operation.
    /// </remarks>
    public SshServerAdapter(string dataDirectory, ILogger logger, Func<string>? consoleUser = null)
    {
        _dataDirectory = dataDirectory;
        _logger = logger;
        _consoleUser = consoleUser;
        // The same reconciliation other operations do under the lock is run here once, before any
        // caller can reach the object.
        lock (_keys)
        {
            try
            {
                // When the record cannot be read, TryReadMarks has already cleared the keys-only
                // files, so nothing further is done.
                if (!TryReadMarks(out var marks))
                {
                    return;
                }
                // The record is written only when reconciling the addresses changed it, which
                // avoids rewriting an unchanged file at every start.
                var changed = ReconcileAddresses(marks);
                if (changed)
                {
                    WriteMarks(marks);
                }
                // Runs even when the record is unchanged, so keys-only files left over from an
                // earlier run are rebuilt or deleted to match it.
                RefreshAskedKeys(marks, UsableAddresses(marks));
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException)
            {
                // A start-up failure is only logged; the service still starts, and the next
                // operation tries the reconciliation again.
                _logger.LogWarning(
                    "SSH: the keys and source addresses of other accounts could not be" +
                        " reconciled: {Error}", exception.Message);
            }
        }
    }

    /// <inheritdoc />
    public SshServerInfo? Query()
    {
        // A missing endpoint, a non-positive process id, or a process that is gone or is not sshd
        // all report the server as not running.
        var endpoint = SshEndpointRecord.Read(SshServerLayout.EndpointPath(_dataDirectory));
        if (endpoint is null || endpoint.ProcessId <= 0 || !IsRunning(endpoint.ProcessId))
        {
            return null;
        }
        // The console user is looked up on every query, so the answer follows sign-ins and
        // sign-outs.
        return new SshServerInfo(
            endpoint.Port, endpoint.HostKey, SignedInUser(), endpoint.AskedPort);
    }

    /// <inheritdoc />
    public IPAddress? AskedSourceAddressOf(string accountKey)
    {
        lock (_keys)
        {
            // An unreadable record gives no address; TryReadMarks has then already removed the
            // keys-only files.
            if (!TryReadMarks(out var marks))
            {
                return null;
            }
            var addresses = UsableAddresses(marks);
            try
            {
                // The keys-only files are rebuilt on each query, so the address returned always
                // matches what the port will accept.
                RefreshAskedKeys(marks, addresses);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(
                    "SSH: the files of the keys-only port could not be updated: {Error}",
                    exception.Message);
                // If the files could not be brought up to date, no address is reported, because
                // the port might not yet honour it.
                return null;
            }
            // An address is returned only for an account that has at least one mark and an address
            // that survived UsableAddresses; an account with an address but no marks gets null.
            return marks.Keys.Any(entry => entry.Mark.AccountKey == accountKey)
                ? addresses.GetValueOrDefault(accountKey) : null;
        }
    }

    /// <inheritdoc />
    public bool? IsAdministrator(string user)
    {
        try
        {
            var account = user.Trim();
            if (account.Length == 0)
            {
                account = _consoleUser is not null
                    ? _consoleUser()
                    : ConsoleAccount.Current() is { HasUser: true } session
                        ? (session.DomainName.Length == 0
                            ? session.UserName : session.DomainName + "\\" + session.UserName)
                        : string.Empty;
            }
            if (account.Length == 0)
            {
                // Nobody is signed in and no name was given, so the answer is undecided rather
                // than false.
                return null;
            }
            // The name may arrive in any spelling; translating it both ways
            // gives the account's own name for the group list.
            var identity = (SecurityIdentifier)new NTAccount(account)
                .Translate(typeof(SecurityIdentifier));
            // Translating to a SID and back yields the canonical DOMAIN\name form; an unknown name
            // throws IdentityNotMappedException, which the outer catch turns into null.
            account = ((NTAccount)identity.Translate(typeof(NTAccount))).Value;
            // The local groups including the indirect ones, any number of them.
            var error = NetUserGetLocalGroups(
                null, account, 0, IncludeIndirectGroups, out var buffer,
                uint.MaxValue, out var read, out var total);
            // The buffer is freed in finally, so every return below, including the early nulls,
            // releases it.
            try
            {
                // With the maximum preferred length every entry should fit; a failure or a partial
                // list leaves the answer undecided rather than false.
                if (error != 0 || read != total)
                {
                    return null;
                }
                for (var index = 0; index < read; index++)
                {
                    // Entry index sits at index times the pointer size, because each level-0 entry
                    // holds only one name pointer.
                    var item = Marshal.PtrToStringUni(
                        Marshal.ReadIntPtr(buffer, index * IntPtr.Size));
                    if (item is null)
                    {
                        return null;
                    }
                    // Group names are compared by SID, so a localised group name still matches.
                    var group = (SecurityIdentifier)new NTAccount(item)
                        .Translate(typeof(SecurityIdentifier));
                    // Membership in any one of the listed group SIDs counts as administrator
                    // rights.
                    if (group.Value is "S-1-5-32-544" or "S-1-5-32-551" or "S-1-5-32-578" or "S-1-5-32-548" or "S-1-5-32-549")
                    {
                        return true;
                    }
                }
                // Every group was checked and none matched, so the account is known not to be an
                // administrator.
                return false;
            }
            finally
            {
                if (buffer != 0)
                {
                    NetApiBufferFree(buffer);
                }
            }
        }
        catch (Exception)
        {
            // Any failure, including translation and interop errors, gives an undecided null
            // rather than an exception.
            return null;
        }
    }

    /// <inheritdoc />
    public ValueTask<SshKeyInstallResult> InstallKeyAsync(
        string user, string publicKey, CancellationToken cancellationToken)
    {
        // The work runs on the thread pool; the token only keeps the work from starting, and
        // InstallKey itself is not given it.
        return new ValueTask<SshKeyInstallResult>(
            Task.Run(() => InstallKey(user, publicKey), cancellationToken));
    }

    /// <inheritdoc />
    public ValueTask<SshKeyRemoveResult> RemoveKeyAsync(
        string user, string publicKey, CancellationToken cancellationToken)
    {
        // As with installing, the token only prevents the start; RemoveKey runs to the end once
        // begun.
        return new ValueTask<SshKeyRemoveResult>(
            Task.Run(() => RemoveKey(user, publicKey), cancellationToken));
    }

    /// <inheritdoc />
    public ValueTask<SshKeyInstallResult> InstallMarkedKeyAsync(
        string user, string publicKey, SshKeyMark mark, CancellationToken ct)
    {
        // This one also hands the token to InstallMarkedKey, so the work itself can observe
        // cancellation.
        return new ValueTask<SshKeyInstallResult>(
            Task.Run(() => InstallMarkedKey(user, publicKey, mark, ct), ct));
    }

    /// <inheritdoc />
    public ValueTask<SshKeyRemoveResult> RemoveMarkedKeyAsync(
        string user, string publicKey, string accountKey, CancellationToken ct)
    {
        return new ValueTask<SshKeyRemoveResult>(
            Task.Run(() => RemoveMarkedKey(user, publicKey, accountKey), ct));
    }

    /// <inheritdoc />
    public ValueTask<int> RemoveTrustKeysAsync(
        string accountKey, string trustScope, string? clientKey, CancellationToken ct)
    {
        // The token is checked between keys in RemoveTrustKeys, so a cancellation leaves the keys
        // already taken away removed.
        return new ValueTask<int>(
            Task.Run(() => RemoveTrustKeys(accountKey, trustScope, clientKey, ct), ct));
    }

    /// <summary>Takes a marked key out of its user's file and forgets its mark.</summary>
    private SshKeyRemoveResult TakeMarkedKey(KeyMarks marks, SshMarkedKey marked, SshPublicKeyLine key)
    {
        var user = marked.User;
        var fileName = SshServerLayout.AuthorizedKeysFileName(user);
        var path = Path.Combine(KeysDirectory, fileName);
        // A missing file reads as empty, so the key is reported as already absent instead of
        // failing.
        var lines = LinesOf(ReadKeyText(path));
        var kept = LinesWithout(lines, key);
        // Any change in line count means at least one line held the key; every duplicate of it
        // goes at once.
        var removed = lines.Length != kept.Length;
        if (removed)
        {
            // The user's key file is changed before the record, so a failure here leaves the mark
            // in place and the removal can be tried again.
            SaveRemainingLines(path, kept);
        }
        // The mark is forgotten even when the key was already gone, so the record stops naming a
        // key its file no longer holds.
        marks.Keys.Remove(marked);
        // Saving also reconciles the addresses and rewrites the keys-only files, so this key's
        // from= line disappears with it.
        SaveRemovedMarks(marks);
        if (removed)
        {
            _logger.LogInformation(
                "SSH: a key of type {Type} ({Fingerprint}) of '{Account}' was taken away from '{User}' ({Comment})",
                key.Type, FingerprintOf(key), marked.Mark.Account, user, marked.Key.Comment);
        }
        else
        {
            _logger.LogInformation(
                "SSH: a key of type {Type} ({Fingerprint}) of '{Account}' was already absent for '{User}' ({Comment})",
                key.Type, FingerprintOf(key), marked.Mark.Account, user, key.Comment);
        }
        // Keys lists the identities still in the user's file that this same account holds marks
        // for there, in file order.
        return new SshKeyRemoveResult(
            removed ? SshKeyRemoveOutcome.Removed : SshKeyRemoveOutcome.NotThere,
            user, string.Empty)
        {
            Keys = MarkedIdentitiesOf(IdentitiesOf(kept), marks.Keys, fileName, marked.Mark.AccountKey)
        };
    }

    /// <summary>
    /// Takes away every key put in place by the verified trust - the scope's,
    /// or only one client's - and forgets those marks.
    /// </summary>
    /// <remarks>
    /// A trust is taken away one key at a time, so a failure on one key
    /// leaves the others.
    /// </remarks>
    private int RemoveTrustKeys(
        string accountKey, string trustScope, string? clientKey, CancellationToken ct)
    {
        lock (_keys)
        {
            // Unlike the single-key path, an unreadable record here is an error the caller sees.
            if (!TryReadMarks(out var marks))
            {
                // The record of the keys cannot answer, and no key is taken
                // away without one: the change would never be saved.
                throw new InvalidDataException(MarksUnreadable);
            }
            var taken = 0;
            // The matches are copied first because TakeMarkedKey removes from marks.Keys while the
            // loop runs, which would otherwise break the enumeration.
            foreach (var entry in marks.Keys
                .Where(entry => entry.Mark.IsByTrustFor(accountKey, trustScope, clientKey))
                .ToArray())
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // Only keys actually taken out of a file are counted; a mark whose key was
                    // already absent is forgotten but not counted.
                    if (TakeMarkedKey(marks, entry, entry.Key).Outcome
                        == SshKeyRemoveOutcome.Removed)
                    {
                        taken++;
                    }
                }
                catch (Exception exception)
                    when (exception is IOException or UnauthorizedAccessException)
                {
                    // The failure is only logged and the loop goes on, so one locked or unwritable
                    // file does not stop the rest of the trust from being removed.
                    LogMarkedKeyFailure(
                        "taken away", entry.Key, entry.Mark.Account, entry.User,
                        exception.Message);
                }
            }
            return taken;
        }
    }

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<SshMarkedKey>> ListMarkedKeysAsync(
        CancellationToken ct)
    {
        return new ValueTask<IReadOnlyList<SshMarkedKey>>(
            Task.Run<IReadOnlyList<SshMarkedKey>>(ListMarkedKeys, ct));
    }

    /// <summary>The keys put in place under a mark and still held.</summary>
    /// <remarks>
    /// A key that is no longer held - taken away without the record
    /// keeping up - is not listed. Every read of another account's keys
    /// takes the keys lock, so a reading never meets a half-made change.
    /// </remarks>
    private IReadOnlyList<SshMarkedKey> ListMarkedKeys()
    {
        lock (_keys)
        {
            if (!TryReadMarks(out var marks))
            {
                throw new InvalidDataException(MarksUnreadable);
            }
            // The spread materialises the lazy PresentMarks inside the lock, so every key file is
            // read while no change can run.
            return [.. PresentMarks(marks.Keys)];
        }
    }

    /// <summary>
    /// Yields, in the given order, the marks whose key identity is still in their user's
    /// authorised-keys file.
    /// </summary>
    private IEnumerable<SshMarkedKey> PresentMarks(IEnumerable<SshMarkedKey> marks)
    {
        // Each file is read at most once per call; the names compare case-insensitively, like
        // Windows file names, so two spellings of one user share one read.
        var keysByFile = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var mark in marks)
        {
            var fileName = SshServerLayout.AuthorizedKeysFileName(mark.User);
            if (!keysByFile.TryGetValue(fileName, out var held))
            {
                try
                {
                    // Every line of the file that parses counts, not only lines this class wrote,
                    // so a key added by hand with the same identity keeps its mark listed.
                    held = IdentitiesOf(LinesOf(ReadKeyText(Path.Combine(KeysDirectory, fileName))))
                        .ToHashSet(StringComparer.Ordinal);
                }
                catch (Exception exception)
                    when (exception is IOException or UnauthorizedAccessException)
                {
                    _logger.LogWarning(
                        "SSH: the keys for '{User}' could not be read: {Error}",
                        mark.User, exception.Message);
                    // An unreadable file counts as holding nothing, so its marks are left out
                    // instead of failing the whole listing.
                    held = [];
                }
                keysByFile.Add(fileName, held);
            }
            if (held.Contains(mark.Key.Identity))
            {
                yield return mark;
            }
        }
    }

    /// <summary>Takes a mark out of the record, without touching the keys.</summary>
    private void RemoveMarksOfKey(string user, string fileName, SshPublicKeyLine key)
    {
        // Failures only log here, because the caller's change to the keys has already happened and
        // should not be reported as failed.
        if (!TryReadMarks(out var marks))
        {
            _logger.LogWarning(
                "SSH: the marks for '{User}' could not be taken away: {Reason}",
                user, MarksUnreadable);
            return;
        }
        try
        {
            // Every mark with the same identity in the same user file goes, whichever account made
            // it, and the record is saved only when one was removed.
            if (marks.Keys.RemoveAll(entry => Matches(entry, fileName, key)) > 0)
            {
                SaveRemovedMarks(marks);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(
                "SSH: the marks for '{User}' could not be taken away: {Error}",
                user, exception.Message);
        }
    }

    /// <summary>
    /// The record of the keys and the source addresses Galnevia put in place.
    /// </summary>
    /// <remarks>
    /// Addresses may name accounts without keys. An address whose account
    /// holds no keys produces nothing, as the files of the keys-only port are
    /// produced from the keys.
    /// </remarks>
    private sealed record KeyMarks(List<SshMarkedKey> Keys, Dictionary<string, string> Addresses)
    {
        /// <summary>
        /// Kept outside the constructor, so a record read from an older file can have it null;
        /// WriteMarks keeps the file while it is set, even with no keys.
        /// </summary>
        public uint? NextAddress { get; set; }
    }

    /// <summary>The written record: marked keys and installed source addresses.</summary>
    private sealed record AskedKeysFile(
        AskedKey[] Keys, Dictionary<string, string>? Addresses = null,
        uint? NextAddress = null);

    /// <summary>
    /// One stored entry; the three trust fields are written only for keys put in place by trust,
    /// and stay out of the JSON otherwise.
    /// </summary>
    private sealed record AskedKey(
        string User,
        string Type,
        string Key,
        string Comment,
        string AccountKey,
        string Account,
        string Client,
        DateTime AttachedUtc,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? ByTrust = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TrustScope = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ClientKey = null);

    /// <summary>The marked keys, or nothing where no record counts as established.</summary>
    /// <remarks>
    /// An unreadable record establishes nothing: it is not reinterpreted, and
    /// no file of the keys-only port is written from it - the restriction they
    /// carry could lock out an account whose keys and address the damaged
    /// record no longer speaks for.
    /// </remarks>
    private bool TryReadMarks(out KeyMarks marks)
    {
        if (TryReadMarksFile(out marks))
        {
            return true;
        }
        // Clearing the keys-only files here means a damaged record leaves the port accepting no
        // keys, rather than keys restricted by stale addresses.
        _logger.LogWarning("SSH: {Reason}; clearing the files of the keys-only port", MarksUnreadable);
        DeleteAskedKeys();
        return false;
    }

    /// <summary>The record read from its file; a missing file is an empty record.</summary>
    private bool TryReadMarksFile(out KeyMarks marks)
    {
        // The out value is set first, so every return, failed ones included, leaves a usable empty
        // record.
        marks = new KeyMarks([], new Dictionary<string, string>(StringComparer.Ordinal));
        try
        {
            var file = JsonSerializer.Deserialize<AskedKeysFile>(File.ReadAllBytes(MarksPath), MarksJson);
            if (file is null)
            {
                // A file holding only a JSON null is refused, not treated as empty.
                return false;
            }
            foreach (var entry in file.Keys)
            {
                // One bad entry refuses the whole record: a blank user, a timestamp with no zone,
                // or fields that do not parse back to the same type, key and comment once joined
                // with spaces.
                if (entry is null
                    || string.IsNullOrWhiteSpace(entry.User)
                    || entry.AttachedUtc.Kind == DateTimeKind.Unspecified
                    || !SshPublicKeyLine.TryParse($"{entry.Type} {entry.Key} {entry.Comment}", out var key)
                    || key != new SshPublicKeyLine(entry.Type, entry.Key, entry.Comment))
                {
                    return false;
                }
                marks.Keys.Add(new SshMarkedKey(
                    entry.User,
                    key,
                    new SshKeyMark(
                        entry.AccountKey, entry.Account, entry.Client,
                        entry.AttachedUtc.ToUniversalTime())
                    {
                        ByTrust = entry.ByTrust is true,
                        TrustScope = entry.ByTrust is true ? entry.TrustScope : null,
                        ClientKey = entry.ByTrust is true ? entry.ClientKey : null
                    }));
            }
            // A record from an older service is read without the addresses.
            marks = marks with
            {
                Addresses = file.Addresses ?? marks.Addresses,
                NextAddress = file.NextAddress
            };
            return true;
        }
        catch (Exception exception)
            when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or directory is a valid empty record, so a first run is not treated
            // as damage.
            return true;
        }
        catch (Exception exception)
            when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // Malformed JSON, a violated nullability or required-argument rule, or a read error
            // make the record unreadable.
            return false;
        }
    }

    /// <summary>The source addresses the record names, as they may be installed.</summary>
    private Dictionary<string, IPAddress> UsableAddresses(KeyMarks marks)
    {
        var usable = new List<(string Account, IPAddress Address)>();
        foreach (var (account, value) in marks.Addresses)
        {
            // An address must both parse and pass IsAskedSourceAddress; any other is left out and
            // logged.
            if (IPAddress.TryParse(value, out var address)
                && SshServerLayout.IsAskedSourceAddress(address))
            {
                usable.Add((account, address));
            }
            else
            {
                _logger.LogWarning(
                    "SSH: Galnevia account {AccountKey} has an invalid source address",
                    account[..Math.Min(account.Length, 8)]);
            }
        }
        var addresses = new Dictionary<string, IPAddress>(StringComparer.Ordinal);
        foreach (var group in usable.GroupBy(entry => entry.Address))
        {
            // If two accounts name one address, neither gets it: for a and b both naming one
            // address, and c naming another, only c is kept.
            if (group.Skip(1).Any())
            {
                // No account can be given the address, so none is given one.
                _logger.LogWarning(
                    "SSH: the source address {Address} is assigned to more than one Galnevia account",
                    group.Key);
            }
            else
            {
                addresses.Add(group.First().Account, group.Key);
            }
        }
        return addresses;
    }

    /// <summary>Saves the marks after a removal, with the addresses and files brought along.</summary>
    private void SaveRemovedMarks(KeyMarks marks)
    {
        // The order matters: addresses are reconciled, the keys-only files are rebuilt from them,
        // and only then is the record written.
        ReconcileAddresses(marks);
        RefreshAskedKeys(marks, UsableAddresses(marks));
        WriteMarks(marks);
    }

    /// <summary>
    /// Rewrites the files of the keys-only port from the record, and removes
    /// the files whose account holds no marks, gives no keys or has no
    /// address any more.
    /// </summary>
    private void RefreshAskedKeys(KeyMarks marks, Dictionary<string, IPAddress> addresses)
    {
        // Marks of keys that the user's file no longer holds are not written.
        var byFile = PresentMarks(marks.Keys
                .Where(entry => addresses.ContainsKey(entry.Mark.AccountKey)
                    && SshServerLayout.IsPlainAccountName(entry.User)))
            .GroupBy(entry => SshServerLayout.AuthorizedKeysFileName(entry.User),
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => string.Concat(group.Select(entry =>
                    $"from=\"{addresses[entry.Mark.AccountKey]}\" {entry.Key}\n")),
                StringComparer.OrdinalIgnoreCase);
        // Files no account is written to any more are removed.
        foreach (var stale in AskedKeyFiles())
        {
            // Existing files with no content left to write are deleted before anything is written,
            // so an account that lost its keys or address loses access at once.
            if (!byFile.ContainsKey(Path.GetFileName(stale)))
            {
                File.Delete(stale);
            }
        }
        if (byFile.Count > 0)
        {
            // The directory is created only when there is something to put in it.
            Directory.CreateDirectory(AskedKeysDirectory);
        }
        foreach (var (fileName, content) in byFile)
        {
            var path = Path.Combine(AskedKeysDirectory, fileName);
            // A file is replaced only when its text differs, so unchanged files are never
            // rewritten.
            if (ReadKeyText(path) != content)
            {
                ReplaceFile(path, content);
            }
        }
    }

    private string[] AskedKeyFiles()
    {
        try
        {
            // A missing directory means no files; other read errors propagate to the caller.
            return Directory.GetFiles(AskedKeysDirectory);
        }
        catch (DirectoryNotFoundException)
        {
            return [];
        }
    }

    /// <summary>Removes the files the keys-only access reads from.</summary>
    private void DeleteAskedKeys()
    {
        try
        {
            // A file that cannot be deleted is logged and the rest are still tried.
            foreach (var path in AskedKeyFiles())
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception exception)
                    when (exception is IOException or UnauthorizedAccessException)
                {
                    _logger.LogWarning(
                        "SSH: a file of the keys-only port could not be deleted: {Error}",
                        exception.Message);
                }
            }
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            // Only failing to list the directory lands here; every error is logged and none is
            // thrown.
            _logger.LogWarning(
                "SSH: the files of the keys-only port could not be read: {Error}",
                exception.Message);
        }
    }

    /// <summary>Writes the record to its file, or deletes it when it holds nothing.</summary>
    private void WriteMarks(KeyMarks marks)
    {
        // An empty record with no address counter is deleted, addresses included; with a counter
        // it is written even with no keys, so the counter survives.
        if (marks.Keys.Count == 0)
        {
            if (marks.NextAddress is null)
            {
                File.Delete(MarksPath);
                return;
            }
        }
        var entries = marks.Keys.Select(
            entry => new AskedKey(
                entry.User,
                entry.Key.Type,
                entry.Key.Key,
                entry.Key.Comment,
                entry.Mark.AccountKey,
                entry.Mark.Account,
                entry.Mark.Client,
                entry.Mark.AttachedAt.UtcDateTime,
                ByTrust: entry.Mark.ByTrust ? true : null,
                TrustScope: entry.Mark.ByTrust ? entry.Mark.TrustScope : null,
                ClientKey: entry.Mark.ByTrust ? entry.Mark.ClientKey : null));
        var file = new AskedKeysFile(entries.ToArray(), marks.Addresses, marks.NextAddress);
        // Written through a temporary file and a move, so a reader never sees a half-written
        // record.
        ReplaceFile(MarksPath, JsonSerializer.Serialize(file, MarksJson) + "\n");
    }

    /// <summary>
    /// Writes the record back, logging instead of throwing where it cannot be written.
    /// </summary>
    private void RestoreMarks(KeyMarks marks)
    {
        // Unlike WriteMarks, this never throws on IO or access errors; the failure only goes to
        // the log.
        try
        {
            WriteMarks(marks);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(
                "SSH: the record of the keys of other accounts could not be restored: {Error}",
                exception.Message);
        }
    }

    private static bool IsUserFile(string user, string fileName)
    {
        // Users are compared by their file names, so any spellings that map to the same file count
        // as the same user.
        return StringComparer.OrdinalIgnoreCase.Equals(
            SshServerLayout.AuthorizedKeysFileName(user), fileName);
    }

    private static bool Matches(SshMarkedKey entry, string fileName, SshPublicKeyLine key)
    {
        // A mark matches by key identity and user file; comment and account play no part.
        return entry.Key.Identity == key.Identity && IsUserFile(entry.User, fileName);
    }

    /// <summary>The identities among those given that the account has marks for in the file.</summary>
    private static IReadOnlyList<string> MarkedIdentitiesOf(
        IEnumerable<string> identities, IEnumerable<SshMarkedKey> marks, string fileName, string accountKey)
    {
        var marked = marks
            .Where(entry => entry.Mark.AccountKey == accountKey && IsUserFile(entry.User, fileName))
            .Select(entry => entry.Key.Identity)
            .ToHashSet(StringComparer.Ordinal);
        // The given order is kept, and identities without a matching mark drop out.
        return identities.Where(marked.Contains).ToArray();
    }

    private static string ReadKeyText(string path)
    {
        try
        {
            // Only a missing file or directory reads as empty; access and other IO errors
            // propagate.
            return File.ReadAllText(path);
        }
        catch (Exception exception)
            when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return string.Empty;
        }
    }

    private static string[] LinesOf(string content)
    {
        // StringReader splits on LF, CRLF and CR and gives no empty last line for a trailing
        // newline: "a\r\nb\n" gives two lines.
        using var reader = new StringReader(content);
        var lines = new List<string>();
        while (reader.ReadLine() is { } line)
        {
            lines.Add(line);
        }
        return lines.ToArray();
    }

    /// <summary>The lines without those holding the key; lines that are no key stay.</summary>
    private static string[] LinesWithout(string[] lines, SshPublicKeyLine key)
    {
        // Comments, blank lines and unparsable lines stay; every line with the key's identity
        // goes, whatever its options or comment.
        return lines
            .Where(line => !SshPublicKeyLine.TryParse(line, out var parsed)
                || parsed.Identity != key.Identity)
            .ToArray();
    }

    private static void SaveRemainingLines(string path, string[] kept)
    {
        // A file left with only blank lines is deleted rather than kept empty.
        if (kept.All(string.IsNullOrWhiteSpace))
        {
            File.Delete(path);
            return;
        }
        // The kept lines are joined with LF and end with one, so CRLF line ends become LF.
        ReplaceFile(path, string.Join("\n", kept) + "\n");
    }

    private void LogMarkedKeyFailure(
        string operation, SshPublicKeyLine? key, string account, string user, string reason)
    {
        // With no key, type and comment log as null and the fingerprint as empty.
        _logger.LogWarning(
            "SSH: a key of type {Type} ({Fingerprint}) of '{Account}' for '{User}' ({Comment}) could not be {Operation}: {Reason}",
            key?.Type, key is null ? string.Empty : FingerprintOf(key), account, user, key?.Comment,
            operation, reason);
    }

    private static string FingerprintOf(SshPublicKeyLine key)
    {
        // The SHA-256 digest is 32 bytes, 44 base64 characters with one '=' of padding, which is
        // trimmed to 43, as OpenSSH prints fingerprints.
        return "SHA256:" + Convert.ToBase64String(
            SHA256.HashData(Convert.FromBase64String(key.Key))).TrimEnd('=');
    }

    /// <summary>The distinct identities of the keys among the lines, in order.</summary>
    private static IReadOnlyList<string> IdentitiesOf(IEnumerable<string> lines)
    {
        var identities = new List<string>();
        foreach (var line in lines)
        {
            // A key appearing on several lines is listed once, at its first place.
            if (SshPublicKeyLine.TryParse(line, out var key) && !identities.Contains(key.Identity))
            {
                identities.Add(key.Identity);
            }
        }
        return identities;
    }

    /// <summary>Writes the file beside its place and moves it over the old one.</summary>
    private static void ReplaceFile(string path, string content)
    {
        // The temporary file sits beside the target, so the move stays on one volume.
        var temporary = path + ".~new";
        try
        {
            File.WriteAllText(temporary, content);
            // The move overwrites the old file, so readers see either the old content or the whole
            // new one.
            File.Move(temporary, path, true);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            try
            {
                // A cleanup failure is swallowed, so it never hides the original error rethrown
                // below.
                File.Delete(temporary);
            }
            catch (Exception cleanup)
                when (cleanup is IOException or UnauthorizedAccessException)
            {
            }
            throw;
        }
    }

    private string SignedInUser()
    {
        // The injected function wins when set; if it returns null, the session is asked instead.
        return _consoleUser?.Invoke() ?? ConsoleAccount.SignedInUser();
    }

    private static bool IsRunning(int processId)
    {
        try
        {
            // GetProcessById throws ArgumentException when no such process exists, and reading it
            // can throw InvalidOperationException once it exits; both count as not running.
            using var process = Process.GetProcessById(processId);
            // The name check keeps a process that reused the recorded id from passing as the
            // server.
            return !process.HasExited
                && process.ProcessName.Equals("sshd", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }
}
