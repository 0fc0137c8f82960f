/*
 * Runs the host side of tunnels and SSH key handling for client sessions, and answers every
 * request through the link it was given. Link callbacks either pass tunnel traffic to a
 * per-session multiplexer, created on the first open, or start a background task. That task builds
 * an answer from the optional SSH server, logs it and sends it back as one control message.
 * Requests carrying an asked grant follow a stricter path: their purpose is checked, the target
 * account is narrowed, error wording is replaced with fixed text, and the asked connection is
 * ended after a failed open or an attach. A shared cancellation source stops pending SSH server
 * calls, and disposal tears down every session.
 */
using System.Collections.Concurrent;
using System.Text;
using Galnevia.Host.Core;
using Galnevia.Host.Runtime.Trust;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Galnevia.Transport.Tunnels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galnevia.Host.Runtime.Tunnels;

/// <summary>The PC's runtime tunnels</summary>
public sealed class TunnelService : ITunnelHandler, IAsyncDisposable
{
    /// <summary>The answer when the PC has no SSH server</summary>
    private static readonly SshKeysMessage NoSshServerAnswer =
        new(SshKeysStatus.NoServer, string.Empty, "this PC has no SSH server", ReadOnlyMemory<byte>.Empty);

    /// <summary>The answer when the PC has no SSH server, to a client asking for the list</summary>
    private static readonly SshKeyListResultMessage NoSshKeyList =
        new(SshKeysStatus.NoServer, "this host has no SSH server", ReadOnlyMemory<byte>.Empty);
    /// <summary>
    /// Every answer and every connection end goes out through this link, keyed by session id.
    /// </summary>
    private readonly ITunnelLink _link;
    /// <summary>
    /// Null means the PC has no SSH server. The SSH paths below check Query for null before they
    /// use the server with the null-forgiving operator.
    /// </summary>
    private readonly ISshServer? _ssh;
    /// <summary>
    /// The options are read on every request, so Enabled and AskedAdmins are checked each time
    /// rather than fixed at construction.
    /// </summary>
    private readonly TunnelServiceOptions _options;
    private readonly ILogger _logger;
    /// <summary>
    /// Holds one multiplexer per session. Of adds an entry on the first open, and only
    /// OnConnectionClosed and DisposeAsync remove it.
    /// </summary>
    private readonly ConcurrentDictionary<SessionId, Entry> _sessions = new();
    /// <summary>
    /// Holds the first attach by number per session. A later attach in the same session finds this
    /// entry and waits on it. The entry stays until the connection closes, so each later attach in
    /// that session counts as repeated.
    /// </summary>
    private readonly ConcurrentDictionary<SessionId, TaskCompletionSource> _askedKeyAttempts = new();
    /// <summary>
    /// Cancelled by DisposeAsync. Its token is passed to every SSH server call made while
    /// answering, so pending installs, removals and listings stop at shutdown.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Volatile so that Of, which can run on any thread, sees the flag as soon as DisposeAsync sets
    /// it and stops creating sessions.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>The tunnels of one session</summary>
    private sealed record Entry(TunnelMultiplexer Tunnels);

    /// <summary>The answer to an SSH key request and the account it is kept for</summary>
    private sealed record KeysAnswer(SshKeysMessage Message, string Account)
    {
        /// <summary>The text for the PC's log when it is not the text the client reads</summary>
        public string? LogText { get; init; }
    }

    /// <summary>The answer to an asked SSH access that is by number</summary>
    internal const string AskedTunnelRefusal = "a client of another account gets only the SSH server of the PC";

    /// <summary>The answer to an asked SSH key request that it is not allowed</summary>
    internal const string AskedKeyRefusal = "the person at the PC allowed no key";

    /// <summary>The text of the key managing window when its time is up</summary>
    internal const string AskedKeyDone = "the key request is done";

    /// <summary>The words when the record of the keys of other accounts cannot be read</summary>
    private const string MarksUnreadable = "the record of the keys of other accounts cannot be read";

    /// <param name="link">The link the tunnels use</param>
    /// <param name="ssh">The PC's SSH server, or <see langword="null"/>, for a PC without one</param>
    /// <param name="options">The options</param>
    /// <param name="logger">The logger</param>
    /// <exception cref="ArgumentException">When the options are not usable</exception>
    public TunnelService(ITunnelLink link, ISshServer? ssh,
        TunnelServiceOptions? options = null, ILogger<TunnelService>? logger = null)
    {
        // The link is required because every path sends through it; the SSH server may be null.
        _link = link ?? throw new ArgumentNullException(nameof(link));
        _ssh = ssh;
        _options = options ?? new TunnelServiceOptions();
        // Only counts from 1 through 0x100 are accepted, and any other MaxTunnels fails
        // construction before the logger is set.
        if (_options.MaxTunnels is < 1 or > 0x100)
        {
            throw new ArgumentException($"{nameof(TunnelServiceOptions.MaxTunnels)} must be between 1 and {0x100}.",
                nameof(options));
        }
        _logger = logger ?? NullLogger<TunnelService>.Instance;
    }

    /// <summary>The SSH server the client may be asked to connect to, or <see langword="null"/></summary>
    public SshServerInfo? AskedSshInfo()
    {
        // Gives null when tunnels are off, when there is no server, or when Query itself returns
        // null.
        var info = _options.Enabled ? _ssh?.Query() : null;
        // Returns the info only when it has an asked port that is neither zero nor the same as the
        // main port. For example, AskedPort 0, or AskedPort equal to Port, gives null.
        return info is { AskedPort: not 0 } usable && usable.AskedPort != usable.Port ? info : null;
    }

    /// <summary>The account is an administrator of the PC</summary>
    /// <param name="user">The account, with or without the domain of the PC</param>
    internal bool IsAdministrator(string user)
        => _ssh is not { } ssh || ssh.IsAdministrator(user) != false;

    /// <summary>The PC has an SSH server</summary>
    internal bool HasSshServer => _ssh?.Query() is not null;

    /// <summary>Changes the SSH keys a client has put in place, when the PC has an SSH server</summary>
    internal ValueTask<int> RemoveTrustKeysAsync(string accountKey, string? scope,
        string? clientKey, CancellationToken ct)
        => _ssh?.RemoveTrustKeysAsync(accountKey, scope, clientKey, ct) ?? new ValueTask<int>(0);

    /// <summary>The accounts the client has SSH keys of and records from</summary>
    public async ValueTask<IReadOnlyList<string>> MarkedUsersOfAsync(string accountKey,
        CancellationToken ct)
    {
        // With tunnels off or no server, the answer is an empty list, not an error.
        if (!_options.Enabled || _ssh is null)
        {
            return Array.Empty<string>();
        }
        // Keeps only the users whose marked keys carry this account key, with names compared
        // case-insensitively. Keys for "Bob" and "bob" give one name.
        return (await _ssh.ListMarkedKeysAsync(ct).ConfigureAwait(false))
            .Where(entry => entry.Mark.AccountKey == accountKey)
            .Select(entry => entry.User)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <inheritdoc />
    public LinkFeatures Features
        => !_options.Enabled ? LinkFeatures.None : LinkFeatures.Tunnels
            | (_ssh?.Query() is not null ? LinkFeatures.SshOfThisPc : LinkFeatures.None)
            | (_options.AllowAddresses ? LinkFeatures.TunnelsToAddresses : LinkFeatures.None);

    /// <summary>The number of sessions that have tunnels</summary>
    public int SessionCount => _sessions.Count;

    /// <summary>The statistics of a session, or <see langword="null"/> for an unknown one</summary>
    public TunnelStatistics? StatisticsOf(SessionId sessionId)
        => _sessions.TryGetValue(sessionId, out var entry) ? entry.Tunnels.Statistics : null;

    /// <inheritdoc />
    public LinkFeatures OnStartLink(SessionId sessionId, string clientName)
    {
        // The features are read again for the return value, so the logged and returned values come
        // from two separate Query calls.
        _logger.LogInformation("Session {SessionId}: a link without a desktop for '{Client}' ({Features})",
            sessionId, clientName, Features);
        return Features;
    }

    /// <inheritdoc />
    public void OnTunnelOpen(SessionId sessionId, TunnelOpenMessage open, AskedGrant? grant)
    {
        // A grant allows only an SSH-kind open with purpose "ssh". This refusal goes through the
        // raw link rather than a SessionPort, so it does not end the connection.
        if (grant is not null && (grant.Purpose != "ssh" || open.Kind != TunnelKind.SshOfThisPc))
        {
            // An asked connection is made only for a tunnel to the SSH server of the PC
            _link.SendControl(sessionId,
                new TunnelOpenedMessage(open.TunnelId, TunnelOpenStatus.Refused, AskedTunnelRefusal));
            return;
        }
        // Computed after the purpose check, so from here on a grant always has purpose "ssh".
        var asked = grant is not null;
        if (!_options.Enabled)
        {
            // Sent through a SessionPort so that, for an asked connection, this non-Connected
            // answer also ends the connection.
            new SessionPort(_link, sessionId, asked).SendControl(new TunnelOpenedMessage(
                open.TunnelId, TunnelOpenStatus.Unreachable, "tunnels are off on this PC"));
            return;
        }
        // Creates the session's multiplexer on the first open. After disposal Of returns null and
        // the open is dropped without an answer.
        Of(sessionId, grant)?.Tunnels.OnOpen(open);
    }

    /// <inheritdoc />
    public void OnTunnelClose(SessionId sessionId, TunnelCloseMessage close)
        => Existing(sessionId)?.Tunnels.OnClose(close);

    /// <inheritdoc />
    public void OnTunnelWindow(SessionId sessionId, TunnelWindowMessage window)
        => Existing(sessionId)?.Tunnels.OnWindow(window);

    /// <inheritdoc />
    public void OnTunnelData(SessionId sessionId, in TunnelDataHeader header, ReadOnlySpan<byte> payload)
        => Existing(sessionId)?.Tunnels.OnData(in header, payload);

    /// <inheritdoc />
    public void OnSshAccess(SessionId sessionId, SshAccessMessage access, AskedGrant? grant)
    {
        // Only an "ssh" grant may ask for access. The refusal uses tunnel id 0, the id that every
        // SSH access answer carries.
        if (grant is not null && grant.Purpose != "ssh")
        {
            _link.SendControl(sessionId,
                new TunnelOpenedMessage(0, TunnelOpenStatus.Refused, "a client of another account gets no SSH access"));
            return;
        }
        // The answer is built on the thread pool so the link callback returns at once. Failures
        // are caught inside AnswerSshAccessAsync, and the answer arrives later as a control
        // message.
        _ = Task.Run(() => AnswerSshAccessAsync(sessionId, access, grant));
    }

    /// <inheritdoc />
    public void OnSshKeyAttach(SessionId sessionId, SshKeyAttachMessage attach, AskedGrant? grant)
    {
        // An attach under a grant of another purpose is refused at once and logged under nothing.
        // The account field is the grant's Windows user.
        if (grant is not null && grant.Purpose != "ssh-key")
        {
            _link.SendControl(sessionId,
                KeysNotDone(SshKeysStatus.Failed, AskedKeyRefusal, grant.WindowsUser).Message);
            return;
        }
        // An attach by number completes only the request that asked for it: a second Allow of the
        // same attach would find the key already in place and would complete it a second time
        var attempt = grant is null ? null : new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Without a grant, attempt and first are both null. With one, GetOrAdd returns the
        // session's earlier attempt if there is one, so first differs from attempt exactly when an
        // attach by number came before in this session.
        var first = attempt is null ? null : _askedKeyAttempts.GetOrAdd(sessionId, attempt);
        _ = Task.Run(async () =>
        {
            try
            {
                // Without a grant ReferenceEquals(null, null) is true, so repeated is false and
                // the attach goes straight to the install path.
                var repeated = !ReferenceEquals(first, attempt);
                if (repeated)
                {
                    // The first Allow prompt is still answering: a second Allow prompt of the same
                    // attach may only say what the account has, and must not work yet
                    await first!.Task.ConfigureAwait(false);
                }
                // A repeated attach still goes through AnswerSshKeysAsync, so it is logged and
                // answered with a refusal, and under an "ssh-key" grant it also ends the
                // connection.
                await AnswerSshKeysAsync(sessionId, "attach", attach.PublicKey, grant,
                    () => repeated
                        ? Task.FromResult(KeysNotDone(SshKeysStatus.Failed, "one key for each Allow",
                            grant!.WindowsUser))
                        : MakeSshKeyAttachAnswerAsync(attach, grant)).ConfigureAwait(false);
            }
            finally
            {
                // Runs even when answering throws, so an attach waiting on this attempt is always
                // released. A second TrySetResult does nothing.
                attempt?.TrySetResult();
            }
        });
    }

    /// <inheritdoc />
    public void OnSshKeyDetach(SessionId sessionId, SshKeyDetachMessage detach, AskedGrant? grant)
        => _ = Task.Run(() => AnswerSshKeysAsync(sessionId, "detach", detach.PublicKey, grant,
            () => MakeSshKeyDetachAnswerAsync(detach, grant)));

    /// <inheritdoc />
    public void OnSshKeyList(SessionId sessionId)
        => _ = Task.Run(() => AnswerSshKeyListAsync(sessionId));

    /// <inheritdoc />
    public void OnDelivered(SessionId sessionId, object deliveryTag)
        => Existing(sessionId)?.Tunnels.OnDelivered(deliveryTag);

    /// <inheritdoc />
    public void OnConnectionClosed(SessionId sessionId)
    {
        // Dropping the attempt record means a new connection that gets the same session id starts
        // with no earlier attach.
        _askedKeyAttempts.TryRemove(sessionId, out _);
        if (_sessions.TryRemove(sessionId, out var entry))
        {
            _logger.LogInformation("Session {SessionId}: the connection is gone, its tunnels end ({Statistics})",
                sessionId, entry.Tunnels.Statistics);
            // The multiplexer is disposed without waiting, so this callback returns before its
            // tunnels have closed.
            _ = entry.Tunnels.DisposeAsync();
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The flag is set first so Of creates no new session while the existing ones are removed.
        // The cancel then stops pending SSH server calls.
        _disposed = true;
        _stopping.Cancel();
        _askedKeyAttempts.Clear();
        // Iterates over a snapshot of the keys. TryRemove makes sure each multiplexer is disposed
        // here at most once, even if OnConnectionClosed removes it at the same time.
        foreach (var sessionId in _sessions.Keys.ToArray())
        {
            if (_sessions.TryRemove(sessionId, out var entry))
            {
                await entry.Tunnels.DisposeAsync().ConfigureAwait(false);
            }
        }
        _stopping.Dispose();
    }

    /// <summary>Answers a request for SSH access from a client of the session</summary>
    private async Task AnswerSshAccessAsync(SessionId sessionId, SshAccessMessage access, AskedGrant? grant)
    {
        TunnelOpenedMessage answer;
        try
        {
            // All building, including SSH server calls, is inside this try, so no exception leaves
            // the background task.
            answer = await MakeSshAccessAnswerAsync(access, grant).ConfigureAwait(false);
        }
        catch (Exception ex) when (grant is null)
        {
            _logger.LogWarning(ex, "Session {SessionId}: the request for SSH access could not be answered",
                sessionId);
            answer = new TunnelOpenedMessage(0, TunnelOpenStatus.Unreachable,
                SessionMessageCodec.LimitText(ex.Message, 256));
        }
        catch (InvalidDataException ex) when (ex.Message == MarksUnreadable)
        {
            // The record of the keys of other accounts cannot be read
            answer = new TunnelOpenedMessage(0, TunnelOpenStatus.Refused, MarksUnreadable);
        }
        catch (Exception)
        {
            // No text of the error leaves the PC for a client of another account
            answer = new TunnelOpenedMessage(0, TunnelOpenStatus.Unreachable,
                "the request for SSH access could not be answered");
        }
        if (grant is null)
        {
            _logger.LogInformation("Session {SessionId}: SSH access for '{User}': {Status} {Text}",
                sessionId, access.User, answer.Status, answer.Text);
        }
        else
        {
            // For a request by number, the log names the account the answer actually opens for,
            // read back from the answer's parameters. A refusal carries no parameters, so the
            // requested user is logged instead.
            var asked = SshAccessParameters.TryRead(answer.Parameters.Span, out var parameters)
                ? parameters.User : access.User;
            LogAsked(sessionId, grant, "access", access.PublicKey, asked, answer.Status, answer.Text);
            // The rewrite happens after logging, so the log keeps the precise administrator reason
            // while the client is told only that SSH by number is unavailable.
            if (answer is { Status: TunnelOpenStatus.Refused,
                Text: "SSH by number does not lead to an administrator of the PC." })
            {
                answer = answer with { Text = "SSH by number is not available on this PC: ask its owner." };
            }
        }
        // The single send for all outcomes, and it goes through the raw link, so a refused access
        // does not end the connection.
        _link.SendControl(sessionId, answer);
    }

    /// <summary>Returns the answer about SSH access</summary>
    private async Task<TunnelOpenedMessage> MakeSshAccessAnswerAsync(SshAccessMessage access,
        AskedGrant? grant)
    {
        // The same null gives Unreachable whether tunnels are off or the server is missing.
        var info = _options.Enabled ? _ssh?.Query() : null;
        if (info is null)
        {
            return new TunnelOpenedMessage(0, TunnelOpenStatus.Unreachable, "this PC has no SSH server");
        }
        if (grant is not null)
        {
            return await MakeAskedSshAccessAnswerAsync(access, grant, info).ConfigureAwait(false);
        }
        // Without a key, any named user is accepted and an empty name falls back to the signed-in
        // account. The key checks below apply only when a key is sent.
        var user = access.User.Length > 0 ? access.User : info.User;
        var flags = SshAccessFlags.None;
        // A key is put in place only for the account that is signed in
        if (access.PublicKey.Length > 0)
        {
            if (!SshPublicKeyLine.TryParse(access.PublicKey, out _))
            {
                return new TunnelOpenedMessage(
                    0, TunnelOpenStatus.Malformed, "the public key is not a line of authorized_keys");
            }
            // Compared after trimming and ignoring case. For example, " Alice" passes when Alice
            // is signed in, while a request naming another account with a key is refused.
            if (access.User.Length > 0
                && !string.Equals(access.User.Trim(), info.User, StringComparison.OrdinalIgnoreCase))
            {
                return new TunnelOpenedMessage(
                    0, TunnelOpenStatus.Refused, "a key is put in place only for the account at the PC");
            }
            var installed = await _ssh!.InstallKeyAsync(user, access.PublicKey, _stopping.Token)
                .ConfigureAwait(false);
            // A Refused outcome keeps the Refused status, and any other failure becomes IoError.
            // The server's text is passed through, cut to 256 characters.
            if (!installed.IsInPlace)
            {
                var status = installed.Outcome == SshKeyInstallOutcome.Refused
                    ? TunnelOpenStatus.Refused : TunnelOpenStatus.Unreachable;
                return new TunnelOpenedMessage(
                    0, status, SessionMessageCodec.LimitText(installed.Text, 256));
            }
            // The server may report the account under another spelling. Its name wins when it
            // gives one.
            user = installed.User.Length > 0 ? installed.User : user;
            flags |= SshAccessFlags.KeyInstalled;
        }
        return SshAccessOpen(info, user, flags);
    }

    /// <summary>Returns the answer about SSH access that is asked by number</summary>
    private async Task<TunnelOpenedMessage> MakeAskedSshAccessAnswerAsync(
        SshAccessMessage access, AskedGrant grant, SshServerInfo info)
    {
        // Trimmed so that a name made only of spaces counts as no name.
        var requested = access.User.Trim();
        // The account that is asked for: a name with which the account is signed in, and else the
        // account that made the same client trusted
        var user = requested.Length > 0 ? requested : grant.ByTrust ? grant.WindowsUser : info.User;
        // A trust grant may only reach the account that created the trust, ignoring case.
        if (grant.ByTrust && !string.Equals(user, grant.WindowsUser, StringComparison.OrdinalIgnoreCase))
        {
            return new TunnelOpenedMessage(0, TunnelOpenStatus.Refused,
                "a client of another account signs in only where its key is");
        }
        // Reached with an empty user only when no name was given, the grant has no trust, and
        // nobody is signed in.
        if (user.Length == 0)
        {
            return new TunnelOpenedMessage(0, TunnelOpenStatus.Refused, "nobody is signed in at the PC");
        }
        // Read before the administrator check, so an unreadable key record fails the request even
        // for an administrator target.
        var marked = await _ssh!.ListMarkedKeysAsync(_stopping.Token).ConfigureAwait(false);
        // SSH by number leads to an administrator of the PC only when the options allow it
        if (!_options.AskedAdmins)
        {
            // For a grant without a trust, the account checked is the requested name, which may be
            // empty when no name was given.
            var person = grant.ByTrust ? grant.WindowsUser : requested;
            if (IsAdministrator(person))
            {
                return new TunnelOpenedMessage(
                    0, TunnelOpenStatus.Refused,
                    "SSH by number does not lead to an administrator of the PC.");
            }
        }
        // Only keys marked with this grant's account key for the target account count.
        var keys = marked.Where(entry => entry.Mark.AccountKey == grant.AccountKey
            && string.Equals(entry.User, user, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (keys.Length == 0)
        {
            // With no marked keys, access is still opened when the grant has no trust and the
            // target is the signed-in account.
            if (grant.ByTrust || !string.Equals(user, info.User, StringComparison.OrdinalIgnoreCase))
            {
                return new TunnelOpenedMessage(0, TunnelOpenStatus.Refused,
                    "a client of another account signs in only where its key is");
            }
        }
        // KeyInPlace is reported only when the sent line parses and its identity matches one of
        // the marked keys. An empty or unparsable key gives no flags but still connects.
        var flags = SshPublicKeyLine.TryParse(access.PublicKey, out var key)
            && keys.Any(entry => entry.Key.Identity == key.Identity)
            ? SshAccessFlags.KeyInstalled : SshAccessFlags.None;
        return SshAccessOpen(info, user, flags);
    }

    /// <summary>Returns the answer that opens an SSH connection to the SSH server of the PC</summary>
    private static TunnelOpenedMessage SshAccessOpen(SshServerInfo info, string user,
        SshAccessFlags flags)
    {
        // The user is cut to 256 characters and the host key to 1024 before being packed into the
        // parameters of a Connected answer with tunnel id 0.
        var parameters = new SshAccessParameters(
            SessionMessageCodec.LimitText(user, 256),
            SessionMessageCodec.LimitText(info.HostKey, 1024),
            flags);
        return new TunnelOpenedMessage(0, TunnelOpenStatus.Open, string.Empty,
            parameters.ToArray());
    }

    /// <summary>Puts an SSH key in place, takes it out, or sends the keys on the PC</summary>
    private async Task AnswerSshKeysAsync(SessionId sessionId, string what, string publicKey,
        AskedGrant? grant, Func<Task<KeysAnswer>> make)
    {
        // The factory may return a prepared refusal. Exceptions from it are caught here so the
        // background task always answers.
        KeysAnswer done;
        try
        {
            done = await make().ConfigureAwait(false);
        }
        catch (Exception ex) when (grant is null)
        {
            _logger.LogWarning(ex, "Session {SessionId}: the request to {What} an SSH key could not be answered",
                sessionId, what);
            // Without a grant, the exception message is sent to the client as is, cut to 256
            // characters by KeysNotDone.
            done = KeysNotDone(SshKeysStatus.Failed, ex.Message, string.Empty);
        }
        catch (Exception)
        {
            // No text of the error leaves the PC
            done = AskedKeyFailure(SshKeysStatus.Failed, "the key request could not be answered",
                string.Empty);
        }
        if (grant is null)
        {
            // Only the key type and a cleaned comment are logged for requests without a grant.
            // Text that does not parse is logged as not a key.
            var key = SshPublicKeyLine.TryParse(publicKey, out var parts)
                ? $"{parts.Type} '{ConnectAskWords.Clean(parts.Comment)}'" : "something that is not a key";
            _logger.LogInformation("Session {SessionId}: SSH key {What}, {Key}, for '{User}': {Status} {Text}",
                sessionId, what, key, done.Account, done.Message.Status, done.Message.Text);
        }
        else
        {
            // LogText, when set, holds the real reason behind the reworded client text, so the log
            // shows what actually happened.
            LogAsked(sessionId, grant, what, publicKey, done.Account, done.Message.Status,
                done.LogText ?? done.Message.Text);
        }
        // A request whose trust has been revoked is not answered
        if (grant?.Trust is { Revoked.IsCancellationRequested: true })
        {
            return;
        }
        _link.SendControl(sessionId, done.Message);
        // The connection ends after every attach answer under an "ssh-key" grant, whether the key
        // went in or not, including repeated attaches.
        if (grant?.Purpose == "ssh-key" && what == "attach")
        {
            // A client that has put a key in place is done, and the asked connection then ends at
            // once instead of waiting for the person at the PC to close it by hand
            _link.EndConnection(sessionId, EndReason.None, AskedKeyDone);
        }
    }

    /// <summary>The answer about a request that puts an SSH key in place: the key, and the key list</summary>
    private async Task<KeysAnswer> MakeSshKeyAttachAnswerAsync(SshKeyAttachMessage attach,
        AskedGrant? grant)
    {
        var info = _options.Enabled ? _ssh?.Query() : null;
        if (info is null)
        {
            return new KeysAnswer(NoSshServerAnswer, string.Empty);
        }
        SshKeyInstallResult installed;
        if (grant is not null)
        {
            // The key installed is the one the person at the PC allowed, and the sent line only
            // has to carry the same identity. A grant without a key refuses every attach.
            var asked = grant.Key;
            if (asked is null
                || !SshPublicKeyLine.TryParse(attach.PublicKey, out var attachKey)
                || attachKey.Identity != asked.Identity)
            {
                return KeysNotDone(SshKeysStatus.Failed, "not the key the person at the PC allowed",
                    grant.WindowsUser);
            }
            // A key allowed without a trust is put in place only while the account that allowed it
            // is still the account signed in at the PC
            var account = info.User;
            // With a trust grant, a change of the signed-in account does not matter. The install
            // below still targets grant.WindowsUser.
            if (!grant.ByTrust
                && !string.Equals(account, grant.WindowsUser, StringComparison.OrdinalIgnoreCase))
            {
                return KeysNotDone(SshKeysStatus.Failed, "the account at the PC changed",
                    grant.WindowsUser);
            }
            if (!_options.AskedAdmins)
            {
                // Without a trust the empty string is checked, so IsAdministrator's result on an
                // empty name decides this case.
                var carrying = grant.ByTrust ? grant.WindowsUser : string.Empty;
                if (IsAdministrator(carrying))
                {
                    return KeysNotDone(
                        SshKeysStatus.Failed,
                        "SSH by number is not available on this PC: ask its owner.",
                        grant.WindowsUser) with
                    {
                        LogText = "SSH by number does not lead to an administrator of the PC."
                    };
                }
            }
            // With a trust lease, the install is cancelled either when the service stops or when
            // the trust is revoked. Without one, only the service token applies.
            var lease = grant.Trust;
            using var lifetime = lease is null ? null
                : CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token, lease.Revoked);
            // The mark records who the key was put in place for
            var mark = new SshKeyMark(
                grant.AccountKey, grant.Account, grant.Client, DateTimeOffset.UtcNow)
            {
                // Where the connection carries a trust, the key goes away with the trust, and the
                // trusted client is found again by its key
                ByTrust = grant.ByTrust,
                TrustScope = grant.Trust?.Entry.Scope,
                ClientKey = grant.ByTrust ? grant.ClientKey : null
            };
            // Installs the allowed key's canonical text rather than the client's line, so a
            // comment the client changed is not written.
            installed = await _ssh!.InstallMarkedKeyAsync(grant.WindowsUser, asked.ToString(), mark,
                (lifetime ?? _stopping).Token).ConfigureAwait(false);
            // Passing asked true makes InstalledKeyAnswer hide failure wording from the client.
            return InstalledKeyAnswer(installed, grant.WindowsUser, asked: true);
        }
        // The key is checked before anything else
        if (!SshPublicKeyLine.TryParse(attach.PublicKey, out _))
        {
            return KeysNotDone(SshKeysStatus.Malformed, "the public key is not a line of authorized_keys",
                info.User);
        }
        if (info.User.Length == 0)
        {
            return KeysNotDone(SshKeysStatus.NobodySignedIn, "nobody is signed in to Windows at the PC",
                string.Empty);
        }
        // A key is put in place for the account that is signed in at the PC
        installed = await _ssh!.InstallKeyAsync(info.User, attach.PublicKey, _stopping.Token)
            .ConfigureAwait(false);
        return InstalledKeyAnswer(installed, info.User);
    }

    /// <summary>Returns the answer of a key that has been put in place</summary>
    private static KeysAnswer InstalledKeyAnswer(SshKeyInstallResult installed, string user,
        bool asked = false)
    {
        if (!installed.IsInPlace)
        {
            // An install the server refused maps to BadKey, and every other failure maps to
            // Refused.
            var status = installed.Outcome == SshKeyInstallOutcome.Refused
                ? SshKeysStatus.Malformed : SshKeysStatus.Failed;
            // A sign-in by number is not allowed at the PC when an account is a PC administrator,
            // unless the PC is set to allow it or SSH by number is allowed for the account
            if (asked && status == SshKeysStatus.Malformed
                && installed.Text == "the name of this Windows account cannot be used for SSH by number")
            {
                // Only this exact refusal text about the account name becomes the owner message.
                // The original text goes to the log.
                return KeysNotDone(status,
                    "SSH by number is not available on this PC: ask its owner.", user) with
                {
                    LogText = installed.Text
                };
            }
            // Requests without a grant see the server's own text.
            if (!asked)
            {
                return KeysNotDone(status, installed.Text, user);
            }
            // The words of a failure must not tell a client of another account whether the name is
            // an account
            return AskedKeyFailure(status, installed.Text, user);
        }
        // Like the access path, the server's spelling of the account wins when it gives one.
        return KeysDone(installed.User.Length > 0 ? installed.User : user, installed.Keys);
    }

    /// <summary>Takes a key away, or sends the keys on the PC</summary>
    private async Task<KeysAnswer> MakeSshKeyDetachAnswerAsync(SshKeyDetachMessage detach,
        AskedGrant? grant)
    {
        var info = _options.Enabled ? _ssh?.Query() : null;
        if (info is null)
        {
            return new KeysAnswer(NoSshServerAnswer, string.Empty);
        }
        // Detach by number is allowed for the "ssh", "ssh-key" and "ssh-key-detach" purposes.
        if (grant is not null && grant.Purpose
            is not ("ssh" or "ssh-key" or "ssh-key-detach"))
        {
            return KeysNotDone(SshKeysStatus.Failed, "a client of another account gets no SSH keys", string.Empty);
        }
        if (!SshPublicKeyLine.TryParse(detach.PublicKey, out _))
        {
            return KeysNotDone(SshKeysStatus.Malformed, "the public key is not a line of authorized_keys", string.Empty);
        }
        // The signed-in fallback applies only without a grant. A request by number with an empty
        // name keeps the empty name through to RemoveMarkedKeyAsync.
        var user = detach.User.Trim();
        if (grant is null && user.Length == 0)
        {
            user = info.User;
            if (user.Length == 0)
            {
                return KeysNotDone(SshKeysStatus.NobodySignedIn, "nobody is signed in to Windows at the PC", string.Empty);
            }
        }
        // A name containing any control character, such as a newline, is refused before it reaches
        // the SSH server.
        if (user.Any(char.IsControl))
        {
            return KeysNotDone(SshKeysStatus.Malformed, "the account cannot be used", string.Empty);
        }
        if (grant is not null)
        {
            // Removal by number is limited to keys marked with the grant's account key. Its
            // failure text goes through AskedKeyFailure's allow-list.
            var removed = await _ssh!.RemoveMarkedKeyAsync(user, detach.PublicKey,
                grant.AccountKey, _stopping.Token).ConfigureAwait(false);
            return removed.IsGone
                ? KeysDone(removed.User, removed.Keys)
                : AskedKeyFailure(SshKeysStatus.Failed, removed.Text, user);
        }
        var result = await _ssh!.RemoveKeyAsync(user, detach.PublicKey, _stopping.Token).ConfigureAwait(false);
        if (!result.IsGone)
        {
            // As with installs, a Refused outcome maps to BadKey and any other failure maps to
            // Refused.
            var status = result.Outcome == SshKeyRemoveOutcome.Refused
                ? SshKeysStatus.Malformed : SshKeysStatus.Failed;
            return KeysNotDone(status, result.Text, user);
        }
        return KeysDone(result.User.Length > 0 ? result.User : user, result.Keys);
    }

    /// <summary>Sends the trustable keys on the PC</summary>
    private async Task AnswerSshKeyListAsync(SessionId sessionId)
    {
        SshKeyListResultMessage answer;
        try
        {
            // Query is called again, so the null-forgiving use of the server below is guarded by
            // this check.
            if (!_options.Enabled || _ssh?.Query() is null)
            {
                answer = NoSshKeyList;
            }
            else
            {
                // Each marked key becomes one entry carrying the account, key identity and
                // comment, and the mark's account, client and time. Format is given 0x1000 as its
                // limit.
                var keys = (await _ssh.ListMarkedKeysAsync(_stopping.Token).ConfigureAwait(false))
                    .Select(entry => new SshKeyListEntry(
                        entry.User, entry.Key.Identity, entry.Key.Comment,
                        entry.Mark.Account, entry.Mark.Client, entry.Mark.AttachedAt));
                answer = new SshKeyListResultMessage(SshKeysStatus.Done, string.Empty,
                    SshKeyListEntry.Format(keys, 0x1000));
            }
        }
        catch (Exception ex)
        {
            // Only the unreadable-record message passes to the client. Every other failure is sent
            // as a fixed text.
            _logger.LogWarning("Session {SessionId}: the list of SSH keys could not be read", sessionId);
            var text = ex is InvalidDataException && ex.Message == MarksUnreadable
                ? MarksUnreadable : "the list of SSH keys could not be read";
            answer = new SshKeyListResultMessage(SshKeysStatus.Failed, text, ReadOnlyMemory<byte>.Empty);
        }
        _link.SendControl(sessionId, answer);
    }

    /// <summary>Writes the log line of a request by number, with the words of the client cleaned</summary>
    /// <param name="sessionId">The session of the request</param>
    /// <param name="grant">What the person at the PC allowed</param>
    /// <param name="what">What the request does: access, attach, detach, lists</param>
    /// <param name="publicKey">The public key on the request, or empty</param>
    /// <param name="user">The account the request is for</param>
    /// <param name="status">The status of the answer</param>
    /// <param name="text">The text of the answer</param>
    private void LogAsked<TStatus>(SessionId sessionId, AskedGrant grant, string what,
        string publicKey, string user, TStatus status, string text)
        where TStatus : struct, Enum
    {
        // The parse result is ignored. An empty or unparsable key leaves key null, and the log
        // gets empty type, fingerprint and comment.
        SshPublicKeyLine.TryParse(publicKey, out var key);
        // Every value the client supplied, including account, client, key comment and user, is
        // passed through ConnectAskWords.Clean before it reaches the log. The status and text come
        // from this side.
        _logger.LogInformation(
            "Session {SessionId}: SSH by number ({Purpose}) of '{Account}' from '{Client}': {What} {Type} {Fingerprint} '{Comment}' for '{User}': {Status} {Text}",
            sessionId, grant.Purpose, ConnectAskWords.Clean(grant.Account), ConnectAskWords.Clean(grant.Client), what,
            key?.Type ?? string.Empty, key?.Fingerprint ?? string.Empty,
            ConnectAskWords.Clean(key?.Comment ?? string.Empty), ConnectAskWords.Clean(user), status, text);
    }

    /// <summary>Returns an answer about a key that has been done</summary>
    private static KeysAnswer KeysDone(string user, IReadOnlyList<string> keys)
        => new(new SshKeysMessage(SshKeysStatus.Done, SessionMessageCodec.LimitText(user, 256),
            string.Empty, KeysBlob(keys)), user);

    /// <summary>Returns an answer about a key that has not been done</summary>
    private static KeysAnswer KeysNotDone(SshKeysStatus status, string text, string account)
        => new(new SshKeysMessage(status, string.Empty,
            SessionMessageCodec.LimitText(text, 256), ReadOnlyMemory<byte>.Empty), account);

    /// <summary>Returns the answer to a key attempt that someone else can complete</summary>
    /// <remarks>
    /// Only the reasons that name something about the key itself stand; every other wording is
    /// kept from the client and goes only to the log
    /// </remarks>
    private static KeysAnswer AskedKeyFailure(SshKeysStatus status, string text, string account)
    {
        // Only these four exact texts reach a client by number. Anything else, including a server
        // message naming an account, becomes the generic text, with the original cut to 256
        // characters and kept in LogText.
        if (text == MarksUnreadable || text == "too many keys of other accounts"
            || text == "not a public key line"
            || text == "a key is put in place only for the account at the PC")
        {
            // The words name an announced reason, with no name of anyone
            return KeysNotDone(status, text, account);
        }
        return KeysNotDone(status, "the key request could not be done", account) with
        {
            LogText = SessionMessageCodec.LimitText(text, 256)
        };
    }

    /// <summary>The keys that are put in place, in the account wire format</summary>
    private static byte[] KeysBlob(IReadOnlyList<string> keys)
    {
        // Each key becomes its UTF-8 bytes plus a newline, and whole lines are added while the
        // total stays at or below 0x1000 bytes.
        var parts = new List<byte>();
        foreach (var entry in keys)
        {
            var line = Encoding.UTF8.GetBytes(entry + "\n");
            // Stops at the first line that would pass the limit, so no line is cut in half and
            // later shorter keys are not tried. For example, with 4000 bytes used, a 100-byte line
            // ends the blob.
            if (parts.Count + line.Length > 0x1000)
            {
                break;
            }
            parts.AddRange(line);
        }
        return parts.ToArray();
    }

    /// <summary>The tunnels of a session, created on the first request</summary>
    private Entry? Of(SessionId sessionId, AskedGrant? grant)
    {
        // After DisposeAsync no multiplexer is created, so opens that arrive late are dropped.
        if (_disposed)
        {
            return null;
        }
        // The grant given on the session's first open is kept for the whole session in its port
        // and acceptor. Later opens reuse this entry whatever grant they carry.
        return _sessions.GetOrAdd(sessionId, id =>
        {
            var asked = grant is not null;
            var port = new SessionPort(_link, id, asked);
            var acceptor = new Acceptor(this, id, grant);
            var tunnels = new TunnelMultiplexer(port, acceptor, new TunnelMultiplexerOptions
            {
                MaxTunnels = _options.MaxTunnels,
                MaxOutstandingBytes = _options.MaxOutstandingBytes
            });
            // Multiplexer trace lines go to the information log tagged with the session.
            tunnels.Trace = line => _logger.LogInformation("Session {SessionId}: {Line}", id, line);
            if (asked)
            {
                // The asked connection ends when its SSH connection ends
                tunnels.TunnelFinished += _ => _link.EndConnection(
                    id, EndReason.None, "the allowed SSH connection ended");
            }
            return new Entry(tunnels);
        });
    }

    /// <summary>The tunnels of a session that are already there</summary>
    private Entry? Existing(SessionId sessionId)
        => _sessions.TryGetValue(sessionId, out var entry) ? entry : null;

    /// <summary>
    /// The explicit interface member forwards to the public method, so both entry points share one
    /// path.
    /// </summary>
    void ITunnelHandler.OnTunnelData(SessionId sessionId, in TunnelDataHeader header,
        ReadOnlySpan<byte> payload)
        => OnTunnelData(sessionId, in header, payload);

    /// <summary>Sends the tunnel packets of one session through its link</summary>
    private sealed class SessionPort(ITunnelLink link, SessionId sessionId, bool asked) : ITunnelPort
    {
        public bool SendControl(SessionMessage message)
        {
            // The message is always sent first, and the send result is returned whether or not the
            // connection is then ended.
            var sent = link.SendControl(sessionId, message);
            // On an asked connection, any open answer other than Connected ends the connection,
            // including refusals sent by the multiplexer for its own limits.
            if (asked && message is TunnelOpenedMessage
                { Status: not TunnelOpenStatus.Open })
            {
                // The asked connection is only for the SSH connection it was made for: one that was
                // not opened ends it
                link.EndConnection(sessionId, EndReason.None, "the SSH connection could not be opened");
            }
            return sent;
        }
        /// <summary>
        /// Data is sent with the caller's tag. The link later reports that tag back through
        /// OnDelivered.
        /// </summary>
        public bool SendData(ReadOnlySpan<byte> message, object tag) => link.SendTunnelData(sessionId, message, tag);
    }

    /// <summary>Connects opens to the machine and feeds the session statistics</summary>
    private sealed class Acceptor(TunnelService owner, SessionId sessionId, AskedGrant? grant) : ITunnelAcceptor
    {
        /// <inheritdoc />
        public async ValueTask<TunnelAcceptance> AcceptAsync(TunnelOpenMessage open, CancellationToken cancellationToken)
        {
            // This repeats the kind check already made in OnTunnelOpen for this session's grant.
            if (grant is not null && open.Kind != TunnelKind.SshOfThisPc)
            {
                // An asked connection opens only its SSH server connections
                return TunnelAcceptance.Refuse(TunnelOpenStatus.Refused, "only SSH with an account allowed at the PC");
            }
            // The account is checked again before every SSH connection of an asked connection that
            // carries no trust
            if (grant?.ByTrust == false
                && open is { Kind: TunnelKind.SshOfThisPc, Host: "127.0.0.1", Port: 22 }
                && !await TrustedSshUserStillMatchesAsync(grant, cancellationToken).ConfigureAwait(false))
            {
                return TunnelAcceptance.Refuse(TunnelOpenStatus.Refused,
                    "an account of another account needs trust for the PC first");
            }
            if (owner._ssh is null)
            {
                return TunnelAcceptance.Refuse(TunnelOpenStatus.Unreachable, "this PC has no SSH server");
            }
            // Reached only for sessions created through OnTunnelOpen while tunnels were on. The
            // stream from the server becomes the tunnel's far end.
            var stream = await owner._ssh!.OpenAsync(
                open.Host, open.Port, cancellationToken).ConfigureAwait(false);
            return new TunnelAcceptance(TunnelOpenStatus.Open, string.Empty, stream);
        }

        /// <summary>Says whether the account that is trusted still has a key at the PC</summary>
        private async ValueTask<bool> TrustedSshUserStillMatchesAsync(AskedGrant grant,
            CancellationToken cancellationToken)
        {
            try
            {
                // With tunnels turned off meanwhile, this returns an empty list, which the check
                // below accepts.
                var users = await owner.MarkedUsersOfAsync(grant.AccountKey, cancellationToken)
                    .ConfigureAwait(false);
                // Passes when every account holding a key of this account key is the grant's
                // Windows user. No keys at all also passes, because All over an empty list is
                // true.
                return users.All(user => string.Equals(user, grant.WindowsUser, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // The record of the keys of other accounts cannot be read
                return false;
            }
        }
    }
}
