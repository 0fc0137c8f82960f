/*
 * Runs two loopback TCP listeners whose accept loops run on pool threads: each connection's remote
 * address is queued, a shared counter goes up, and a detached task echoes the bytes back, first
 * writing the address when it came in at the keys-only port. Key calls change the per-account
 * identity lists in Keys and the list of tagged keys in _marks, always while holding _keysGate.
 * Each account key that holds a tag gets one address from a cursor, and that address is dropped
 * when its last tag goes. Dispose cancels the shared token and stops both listeners, which ends
 * the loops.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Galnevia.Host.Runtime.Tunnels;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime.Simulation;

/// <summary>
/// An in-memory stand-in for the SSH server. It keeps each account's keys in memory and echoes what
/// comes in on two loopback ports; the keys-only port first tells the client the address it came from.
/// </summary>
public sealed class SimulatedSshServer : ISshServer, IDisposable
{
    /// <summary>
    /// Cap on the number of tagged entries in _marks, enforced only by InstallMarkedKeyAsync.
    /// </summary>
    private const int MaxMarks = 500;
    /// <summary>
    /// Both listeners bind loopback port 0, so the operating system picks a free port for each, and
    /// the constructor reads it back.
    /// </summary>
    private readonly TcpListener _listener;
    private readonly TcpListener _askedListener;
    private readonly Task _accepting;
    private readonly ILogger? _logger;
    /// <summary>
    /// Counts accepted connections on both ports, changed only through Interlocked so the two
    /// accept loops can both add to it.
    /// </summary>
    private int _connections;
    private readonly ConcurrentQueue<IPAddress> _sources = new();
    private readonly ConcurrentQueue<IPAddress> _askedSources = new();
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Guards _marks, the lists inside Keys and every change to AskedAddresses, so a tag, its key
    /// and its address change together.
    /// </summary>
    private readonly object _keysGate = new();
    // The keys are kept by the account the list belongs to, and that account is compared without
    // the difference between upper and lower case.
    private static readonly EqualityComparer<string> KeyUsers = EqualityComparer<string>.Create(
        SameUser, user => StringComparer.OrdinalIgnoreCase.GetHashCode(SshServerLayout.AuthorizedKeysFileName(user)));
    /// <summary>
    /// Tagged keys, in the order they were placed, each with the account it went to and the mark it
    /// came with.
    /// </summary>
    private readonly List<SshMarkedKey> _marks = new();
    /// <summary>
    /// Cursor for dealing keys-only addresses, passed by reference to
    /// SshServerLayout.TakeAskedSourceAddress on each draw.
    /// </summary>
    internal uint NextAskedAddress = 2134900738u;

    /// <summary>Answers while it has not been ended.</summary>
    public volatile bool Running = true;

    /// <summary>The keys of each account.</summary>
    public ConcurrentDictionary<string, List<string>> Keys { get; } = new(KeyUsers);

    /// <summary>The address dealt at the keys-only port to each account a key is saved for.</summary>
    public ConcurrentDictionary<string, IPAddress> AskedAddresses { get; } = new(StringComparer.Ordinal);

    /// <summary>The accounts that are administrators.</summary>
    public HashSet<string> Administrators { get; } = new(StringComparer.OrdinalIgnoreCase);

    public SimulatedSshServer(string user = "tester", string hostKey =
        "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIK4Vt3n5Y1xhnXzQj6bq9eQhG0pWcpz5Rxl1VtKQ4J2C",
        ILogger? logger = null)
    {
        User = user;
        HostKey = hostKey;
        _logger = logger;
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _askedListener = new TcpListener(IPAddress.Loopback, 0);
        // If either Start throws, both listeners are stopped and the token source is disposed
        // before rethrowing, so a half-built server holds no port.
        try
        {
            _listener.Start();
            _askedListener.Start();
        }
        catch
        {
            _listener.Stop();
            _askedListener.Stop();
            _stopping.Dispose();
            throw;
        }
        // LocalEndpoint gives the real port only after Start, which is why this read comes after
        // the try block.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        AskedPort = ((IPEndPoint)_askedListener.LocalEndpoint).Port;
        // The combined task is what Dispose waits on; the echo tasks are not part of it.
        _accepting = Task.WhenAll(
            Task.Run(() => AcceptLoopAsync(_listener, asked: false)),
            Task.Run(() => AcceptLoopAsync(_askedListener, asked: true)));
    }

    public IReadOnlyList<SshMarkedKey> Marks
    {
        // Copies the list under the lock, so callers get a snapshot that later installs or
        // removals cannot change while they read it.
        get { lock (_keysGate) { return [.. _marks]; } }
    }

    public int Port { get; }
    public int AskedPort { get; }
    public string User { get; }
    public string HostKey { get; }

    /// <summary>How many handshakes have come, on either port.</summary>
    public int Connections => Volatile.Read(ref _connections);
    /// <summary>
    /// Holds only connections at the plain port, although Connections counts both ports.
    /// </summary>
    public IReadOnlyList<IPAddress> ConnectionSources => _sources.ToArray();

    /// <summary>The address each handshake at the keys-only port came from, in the order the handshakes came.</summary>
    public IReadOnlyList<IPAddress> AskedConnectionSources => _askedSources.ToArray();

    /// <summary>
    /// Reports nothing once Running is false, but the listeners keep accepting and echoing until
    /// Dispose.
    /// </summary>
    public SshServerInfo? Query() =>
        Running ? new SshServerInfo(Port, HostKey, User, AskedPort) : null;

    /// <summary>The address dealt at the keys-only port for that account, if there is one.</summary>
    public IPAddress? AskedSourceAddressOf(string accountKey)
    {
        // AskedAddressOf reads _marks, so it needs the lock like every other reader of the tags.
        lock (_keysGate) return AskedAddressOf(accountKey);
    }

    /// <summary>
    /// Each saved key in that account's list whose account has an address at the keys-only port,
    /// as a line that lets the key in from that address only.
    /// </summary>
    public IReadOnlyList<string> AskedKeyLines(string user)
    {
        lock (_keysGate)
        {
            // The lookup goes through KeyUsers, so "Bob" finds the list saved for "bob".
            if (!Keys.TryGetValue(user, out var keys)) return Array.Empty<string>();
            var lines = new List<string>();
            // Takes only tags placed for this account whose identity is still in its list, so a
            // key dropped by a plain removal yields no line.
            var issued = _marks
                .Where(entry => SameUser(entry.User, user) && keys.Contains(entry.Key.Identity));
            foreach (var entry in issued)
            {
                // An address is returned only while some tag still holds the account key, the
                // address passes IsAskedSourceAddress and no other account holds the same one; for
                // example, two account keys that both hold X get no lines at all.
                var address = AskedAddressOf(entry.Mark.AccountKey);
                if (address is not null)
                    lines.Add($"from=\"{address}\" {entry.Key}");
            }
            return lines;
        }
    }

    /// <summary>The address the keys-only port is dealing from to that account, or none.</summary>
    private IPAddress? AskedAddressOf(string accountKey) => _marks.Any(entry => entry.Mark.AccountKey == accountKey)
            && AskedAddresses.TryGetValue(accountKey, out var address)
            && SshServerLayout.IsAskedSourceAddress(address)
            && !AskedAddresses.Any(entry => entry.Key != accountKey && entry.Value.Equals(address))
        ? address
        : null;

    /// <summary>Whether the account, or the server's own one when none is given, is among the administrators.</summary>
    public bool? IsAdministrator(string user)
    {
        // A blank or whitespace name falls back to the server's own account, and null comes back
        // only when that account name is empty.
        var subject = string.IsNullOrWhiteSpace(user) ? User : user.Trim();
        return subject.Length == 0 ? null : Administrators.Contains(subject);
    }

    /// <summary>Adds the key to the account's list.</summary>
    public ValueTask<SshKeyInstallResult> InstallKeyAsync(
        string user, string publicKey, CancellationToken cancellationToken)
    {
        // Only an empty string falls back to the server's own account; whitespace is kept as the
        // account name.
        var account = user.Length == 0 ? User : user;
        if (!SshPublicKeyLine.TryParse(publicKey, out var key))
            return ValueTask.FromResult(new SshKeyInstallResult(
                SshKeyInstallOutcome.Failed, account, "not a public key line"));
        lock (_keysGate)
        {
            // A plain install takes over any tag on the same account and identity, so the key
            // stops counting as placed for a remote account, and addresses left without a tag are
            // dropped.
            if (_marks.RemoveAll(entry => Matches(entry, account, key)) > 0) RemoveUnusedAddresses();
            var list = Keys.GetOrAdd(account, _ => new List<string>());
            var outcome = SshKeyInstallOutcome.AlreadyThere;
            // Keys are compared by identity alone, so a second install of the same key gives
            // AlreadyThere and leaves the list unchanged.
            if (!list.Contains(key.Identity))
            {
                list.Add(key.Identity);
                outcome = SshKeyInstallOutcome.Installed;
            }
            // The result carries a copy of the list, not the live one.
            return ValueTask.FromResult(new SshKeyInstallResult(outcome, account, string.Empty)
            { Keys = list.ToArray() });
        }
    }

    /// <summary>Drops the key from the account's list.</summary>
    public ValueTask<SshKeyRemoveResult> RemoveKeyAsync(
        string user, string publicKey, CancellationToken cancellationToken)
    {
        var account = user.Length == 0 ? User : user;
        if (!SshPublicKeyLine.TryParse(publicKey, out var key))
            return ValueTask.FromResult(new SshKeyRemoveResult(
                SshKeyRemoveOutcome.Failed, account, "not a public key line"));
        lock (_keysGate)
        {
            // The tag is dropped before the list is checked, so it goes even when the key is not
            // in the list.
            if (_marks.RemoveAll(entry => Matches(entry, account, key)) > 0) RemoveUnusedAddresses();
            if (!Keys.TryGetValue(account, out var list))
                return ValueTask.FromResult(new SshKeyRemoveResult(
                    SshKeyRemoveOutcome.NotThere, account, string.Empty));
            // When this removal empties the list, TakeAwayKey also takes the account out of Keys,
            // and the result shows an empty array.
            return ValueTask.FromResult(new SshKeyRemoveResult(
                TakeAwayKey(account, list, key.Identity) ? SshKeyRemoveOutcome.Removed : SshKeyRemoveOutcome.NotThere,
                account, string.Empty)
            { Keys = list.ToArray() });
        }
    }

    /// <inheritdoc />
    public ValueTask<SshKeyInstallResult> InstallMarkedKeyAsync(
        string user, string publicKey, SshKeyMark mark, CancellationToken ct)
    {
        // Unless the key comes by trust, it is put in place only for the server's own account.
        var account = !mark.ByTrust && string.IsNullOrWhiteSpace(user) ? User : user;
        // Without trust, the target must be the server's own account, compared case-insensitively
        // through the key file name, and that account must have a name.
        if (!mark.ByTrust && (User.Length == 0 || !SameUser(account, User)))
            return ValueTask.FromResult(new SshKeyInstallResult(
                SshKeyInstallOutcome.Refused, account, "a key is put in place only for the account at the PC"));
        // These refusals come before the key is parsed, so a bad key sent for the wrong account is
        // reported as Refused, not Failed.
        if (!SshServerLayout.IsPlainAccountName(account) || !mark.ByTrust && !SshServerLayout.IsPlainAccountName(User))
            return ValueTask.FromResult(new SshKeyInstallResult(
                SshKeyInstallOutcome.Refused, account, "the name of this Windows account cannot be used for SSH by number"));
        if (!SshPublicKeyLine.TryParse(publicKey, out var key))
            return ValueTask.FromResult(new SshKeyInstallResult(
                SshKeyInstallOutcome.Failed, account, "not a public key line"));
        lock (_keysGate)
        {
            // Cancellation is checked only after the lock is taken and before anything changes, so
            // a cancelled call leaves no partial state.
            ct.ThrowIfCancellationRequested();
            Keys.TryGetValue(account, out var existing);
            var outcome = SshKeyInstallOutcome.AlreadyThere;
            // If the identity is already in the list, nothing changes, not even the tags, so an
            // untagged key stays untagged.
            if (existing?.Contains(key.Identity) != true)
            {
                var replacing = _marks.FindIndex(entry => Matches(entry, account, key));
                // Replacing a tag on the same account and identity does not grow the count: with
                // 500 tags, a new key makes 501 and fails, but a replacement stays at 500 and goes
                // through.
                var count = replacing >= 0 ? _marks.Count : _marks.Count + 1;
                if (count > MaxMarks)
                    return ValueTask.FromResult(new SshKeyInstallResult(
                        SshKeyInstallOutcome.Failed, account, "too many keys of other accounts"));
                if (replacing >= 0) _marks.RemoveAt(replacing);
                // Without trust, the list is keyed by the server's own name, which KeyUsers treats
                // as the same account.
                existing ??= Keys.GetOrAdd(mark.ByTrust ? account : User, _ => new List<string>());
                existing.Add(key.Identity);
                _marks.Add(new SshMarkedKey(account, key, mark));
                // Releases the address of any account key whose tag was just replaced before
                // drawing, so that address can be dealt again.
                RemoveUnusedAddresses();
                AssignAskedAddress(mark.AccountKey);
                outcome = SshKeyInstallOutcome.Installed;
            }
            // Only identities tagged for this account key and account are returned, so callers see
            // nothing placed for other accounts.
            return ValueTask.FromResult(new SshKeyInstallResult(outcome, account, string.Empty)
            { Keys = MarkedIdentitiesOf(existing ?? [], account, mark.AccountKey) });
        }
    }

    /// <inheritdoc />
    public ValueTask<SshKeyRemoveResult> RemoveMarkedKeyAsync(
        string user, string publicKey, string accountKey, CancellationToken ct)
    {
        // A key that cannot be parsed gives Failed with an empty account name.
        if (!SshPublicKeyLine.TryParse(publicKey, out var key))
            return ValueTask.FromResult(new SshKeyRemoveResult(
                SshKeyRemoveOutcome.Failed, string.Empty, "not a public key line"));
        var anyUser = string.IsNullOrWhiteSpace(user);
        lock (_keysGate)
        {
            // The account key is compared exactly, while the account name is compared
            // case-insensitively, and a blank name matches any account.
            var index = _marks.FindIndex(entry => entry.Mark.AccountKey == accountKey
                && entry.Key.Identity == key.Identity && (anyUser || SameUser(entry.User, user)));
            // Without a tag, nothing is removed, even if an untagged copy of the key sits in the
            // list.
            if (index < 0)
                return ValueTask.FromResult(new SshKeyRemoveResult(
                    SshKeyRemoveOutcome.NotThere, string.Empty, string.Empty));
            var account = _marks[index].User;
            // The tag is removed even when the key is already gone from the list; the outcome is
            // then NotThere.
            var taken = Keys.TryGetValue(account, out var list) && TakeAwayKey(account, list, key.Identity);
            _marks.RemoveAt(index);
            RemoveUnusedAddresses();
            return ValueTask.FromResult(new SshKeyRemoveResult(
                taken ? SshKeyRemoveOutcome.Removed : SshKeyRemoveOutcome.NotThere, account, string.Empty)
            { Keys = MarkedIdentitiesOf(list ?? [], account, accountKey) });
        }
    }

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<SshMarkedKey>> ListMarkedKeysAsync(CancellationToken ct)
    {
        // Leaves out tags whose key is no longer in its account's list.
        lock (_keysGate)
            return ValueTask.FromResult<IReadOnlyList<SshMarkedKey>>(_marks
                .Where(entry => Keys.TryGetValue(entry.User, out var list) && list.Contains(entry.Key.Identity))
                .ToArray());
    }

    /// <inheritdoc />
    public ValueTask<int> RemoveTrustKeysAsync(
        string accountKey, string trustScope, string clientKey, CancellationToken ct)
    {
        lock (_keysGate)
        {
            ct.ThrowIfCancellationRequested();
            var removed = 0;
            // The matching tags are copied to an array first, because the loop removes items from
            // _marks.
            var doomed = _marks.Where(entry => entry.Mark.IsByTrustFor(accountKey, trustScope, clientKey)).ToArray();
            foreach (var entry in doomed)
            {
                // The count covers only keys actually taken out of a list, but every matching tag
                // is dropped.
                if (Keys.TryGetValue(entry.User, out var list) && TakeAwayKey(entry.User, list, entry.Key.Identity))
                    removed++;
                _marks.Remove(entry);
            }
            // Addresses are released once, after all the tags are gone.
            RemoveUnusedAddresses();
            return ValueTask.FromResult(removed);
        }
    }

    /// <summary>Drops the keys-only address of an account nobody holds a saved key of any more.</summary>
    private void RemoveUnusedAddresses()
    {
        // Account keys are compared exactly here, as they are in AskedAddressOf.
        var marked = _marks.Select(entry => entry.Mark.AccountKey).ToHashSet(StringComparer.Ordinal);
        // ConcurrentDictionary.Keys returns a snapshot, so removing entries while looping over it
        // is allowed.
        foreach (var account in AskedAddresses.Keys.Where(account => !marked.Contains(account)))
            AskedAddresses.TryRemove(account, out _);
    }

    /// <summary>If the account has no address at the keys-only port yet, it is dealt the next free one.</summary>
    private void AssignAskedAddress(string accountKey)
    {
        // An account key keeps its first address across all of its keys.
        if (AskedAddresses.ContainsKey(accountKey)) return;
        while (SshServerLayout.TakeAskedSourceAddress(ref NextAskedAddress) is { } address)
        {
            // Skips addresses still dealt to another account key, so each live address belongs to
            // only one account key.
            if (AskedAddresses.Values.Contains(address)) continue;
            AskedAddresses.TryAdd(accountKey, address);
            return;
        }
        // The install still succeeds, but the account has no address, so AskedKeyLines gives no
        // lines for its keys.
        _logger?.LogWarning("SSH: the source address range for the keys-only port is exhausted");
    }

    /// <summary>Two account names are the same when their key file names are, whatever the case.</summary>
    private static bool SameUser(string? first, string? second)
    {
        // A null name equals only another null name.
        if (first is null || second is null) return first == second;
        return StringComparer.OrdinalIgnoreCase.Equals(
            SshServerLayout.AuthorizedKeysFileName(first),
            SshServerLayout.AuthorizedKeysFileName(second));
    }

    private static bool Matches(SshMarkedKey entry, string user, SshPublicKeyLine key) =>
        entry.Key.Identity == key.Identity && SameUser(entry.User, user);

    /// <summary>
    /// Removes every copy of the identity, and the list object stays with the caller after the
    /// account leaves Keys.
    /// </summary>
    private bool TakeAwayKey(string account, List<string> list, string identity)
    {
        var removed = list.RemoveAll(existing => existing == identity) > 0;
        // Dropping an empty list means a later TryGetValue on this account fails instead of
        // finding an empty list.
        if (list.Count == 0) Keys.TryRemove(account, out _);
        return removed;
    }

    private IReadOnlyList<string> MarkedIdentitiesOf(IEnumerable<string> identities, string account, string accountKey)
    {
        var marked = _marks.Where(entry => entry.Mark.AccountKey == accountKey && SameUser(entry.User, account))
            .Select(entry => entry.Key.Identity).ToHashSet(StringComparer.Ordinal);
        // Keeps the list's order and drops repeated identities.
        return identities.Where(marked.Contains).Distinct().ToArray();
    }

    public void Dispose()
    {
        // Cancels first, so the accept loops and echo reads see the token before the listeners
        // close.
        _stopping.Cancel();
        _listener.Stop();
        _askedListener.Stop();
        // Waits up to three seconds for both accept loops and ignores any exception they end with.
        try { _accepting.Wait(TimeSpan.FromSeconds(3)); } catch (Exception) { }
        _stopping.Dispose();
    }

    private async Task AcceptLoopAsync(TcpListener listener, bool asked)
    {
        while (!_stopping.IsCancellationRequested)
        {
            TcpClient client;
            // Any failure, whether cancellation or a stopped listener, ends the loop.
            try { client = await listener.AcceptTcpClientAsync(_stopping.Token).ConfigureAwait(false); }
            catch (Exception) { break; }
            var source = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
            (asked ? _askedSources : _sources).Enqueue(source);
            Interlocked.Increment(ref _connections);
            // The echo runs detached so the next accept is not held up, and only the keys-only
            // port passes the source address along.
            _ = Task.Run(() => EchoAsync(client, asked ? source : null));
        }
    }

    private async Task EchoAsync(TcpClient client, IPAddress? askedSource)
    {
        using (client)
        {
            var stream = client.GetStream();
            var buffer = new byte[16384];
            try
            {
                if (askedSource is not null)
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"asked:{askedSource}:"), _stopping.Token)
                        .ConfigureAwait(false);
                while (true)
                {
                    var read = await stream.ReadAsync(buffer, _stopping.Token).ConfigureAwait(false);
                    // A read of zero bytes means the peer closed its side, so the echo ends and
                    // the client is disposed.
                    if (read == 0) return;
                    // Sends back exactly the bytes just read, in the order they came.
                    await stream.WriteAsync(buffer.AsMemory(0, read), _stopping.Token).ConfigureAwait(false);
                }
            }
            catch (Exception) { }
        }
    }
}
