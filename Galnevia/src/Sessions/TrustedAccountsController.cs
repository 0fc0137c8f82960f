/*
 * Drives a screen that opens a link to a remote PC, reads its trust list, and lets the user add
 * trust for seen entries or remove trusted ones. StartAsync builds that link from a signaling
 * connection and a remote session. RunAsync calls a supplied starter, keeps the link and reads the
 * list once. Add and remove share ChangeAsync, which confirms, sends the change, re-reads the list
 * and merges both status texts. Busy blocks overlapping operations, Changed tells the screen to
 * redraw, and Dispose cancels the shared token and closes the link in the background.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Localization;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Sessions;
internal sealed class TrustedAccountsController : IDisposable
{
    /// <summary>
    /// Cancelled only by Dispose; every async step checks this token so that nothing updates state
    /// or raises Changed after disposal.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private ITrustLink? _link;
    private bool _disposed;

    public event Action? Changed;

    public string Status { get; private set; } = Tr.T("Linking...");
    public TrustListResult? List { get; private set; }
    public bool Busy { get; private set; }
    public bool TrustOn => List is { } value && value.UserFlags.HasFlag(TrustUserFlags.TrustOn);
    /// <summary>
    /// Adding needs a successful list with a non-empty Windows user, because AddAsync sends that
    /// name, and trust must be switched on.
    /// </summary>
    public bool CanAdd => List is { Status: TrustStatus.Done, WindowsUser.Length: > 0 } && TrustOn;
    public IReadOnlyList<TrustListEntry> Trusted => List?.Entries.Where(entry => entry.Kind == "trusted").ToArray() ?? [];
    public IReadOnlyList<TrustListEntry> Seen
    {
        get
        {
            var saved = Trusted;
            // An account-scope trusted entry hides every seen row with that account key, while a
            // device-scope one hides only rows whose account key and client key both match.
            var accounts = saved.Where(entry => entry.Scope == "account").Select(entry => entry.AccountKey).ToHashSet();
            var devices = saved.Where(entry => entry.Scope == "device")
                .Select(Pair).ToHashSet();
            // Client keys are compared lowercased, so seen rows (A, "ABC") and (A, "abc") count as
            // one pair and DistinctBy keeps only the first.
            return List?.Entries.Where(entry => entry.Kind == "seen"
                && !accounts.Contains(entry.AccountKey) && !devices.Contains(Pair(entry)))
                .DistinctBy(Pair).ToArray() ?? [];
        }
    }

    public static async Task<ITrustLink> StartAsync(TrustTarget target, RemoteSessionOptions? options,
        CancellationToken cancellationToken)
    {
        var signaling = await ClientSignaling.ConnectAsync(target.ServerUrl, target.Tokens,
            target.Identity.PublicKey, target.ClientName, null, cancellationToken).ConfigureAwait(false);
        RemoteSession? session = null;
        try
        {
            // The caller's options are kept except that Purpose, AskedSshKey and Asking are
            // cleared for this link session.
            options = (options ?? new RemoteSessionOptions()) with
            {
                Purpose = null,
                AskedSshKey = null,
                Asking = null
            };
            session = await RemoteSession.ConnectAsync(signaling, target.Identity, target.DeviceId,
                SessionParameters.ForLink(), new SshTunnelController.NullSink(), options, cancellationToken)
                .ConfigureAwait(false);
            // The session is already open here, so the throw falls into the catch, which disposes
            // the session and then the signaling before rethrowing.
            if (!session.LinkFeatures.HasFlag(LinkFeatures.Trust))
                throw new InvalidOperationException(Tr.T("Galnevia on the PC needs updating."));
            return new TrustLink(signaling, session);
        }
        catch (Exception)
        {
            try
            {
                if (session != null)
                    await session.DisposeAsync().ConfigureAwait(false);
            }
            finally { await signaling.DisposeAsync().ConfigureAwait(false); }
            throw;
        }
    }

    public async Task RunAsync(Func<CancellationToken, Task<ITrustLink>> start)
    {
        // A controller builds at most one link, and a second call while one is starting or present
        // does nothing.
        if (_disposed || Busy || _link != null) return;
        var token = _stop.Token;
        Busy = true;
        try
        {
            var link = await start(token).ConfigureAwait(true);
            // If Dispose ran while start was pending, it could not see the new link in _link, so
            // the link is closed here instead.
            if (token.IsCancellationRequested) { await CloseAsync(link).ConfigureAwait(true); return; }
            _link = link; await ReadAsync(link, token).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { if (!token.IsCancellationRequested) Status = SessionTexts.ConnectFailure(ex); }
        finally { Finish(token); }
    }

    public Task RemoveAsync(TrustListEntry entry) => ChangeAsync(entry, null);

    public Task AddAsync(TrustListEntry entry, Func<string, Task<TrustScope?>> confirm) => ChangeAsync(entry, confirm);

    private async Task ChangeAsync(TrustListEntry entry, Func<string, Task<TrustScope?>>? confirm)
    {
        // Removal accepts only an entry that is currently in Trusted. Adding accepts only an entry
        // in Seen, and only while CanAdd holds.
        if (_disposed || Busy || _link is not { } link
            || (confirm == null ? !Trusted.Contains(entry) : !CanAdd || !Seen.Contains(entry))) return;
        var token = _stop.Token;
        var list = List!;
        Busy = true;
        Changed?.Invoke();
        try
        {
            // Removal takes the scope from the entry: "device" maps to ThisDevice and anything
            // else maps to Account. For adding, a null answer from confirm means the user
            // declined, and the method returns with only Busy cleared.
            var scope = confirm == null ? entry.Scope == "device" ? TrustScope.Device : TrustScope.Account
                : await confirm(TrustTexts.Confirm(entry, list)).ConfigureAwait(true);
            if (scope is not { } value) return;
            token.ThrowIfCancellationRequested();
            string status;
            try
            {
                var result = confirm == null ? await link.RemoveAsync(entry.AccountKey, value, entry.ClientKey, token).ConfigureAwait(true)
                    : await link.AddAsync(entry.AccountKey, list.WindowsUser, value, entry.ClientKey, token).ConfigureAwait(true);
                // A failed change becomes the status text instead of aborting, so the list is
                // still re-read afterwards.
                status = TrustTexts.Change(result);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            { status = SessionTexts.ConnectFailure(ex); }
            if (token.IsCancellationRequested) return;
            // Clearing List makes CanAdd false and empties both lists while the re-read runs.
            List = null; Status = status;
            try { await ReadAsync(link, token).ConfigureAwait(true); }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            { Status = SessionTexts.ConnectFailure(ex); }
            // Joins the change result with the list status or read error and skips empty parts.
            // For example, "Added" and "3 entries" become two lines.
            Status = string.Join(Environment.NewLine, new[] { status, Status }.Where(text => text.Length > 0));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally { Finish(token); }
    }

    private async Task ReadAsync(ITrustLink link, CancellationToken token)
    {
        var result = await link.ListAsync(token).ConfigureAwait(true);
        // A result that arrives after cancellation is dropped.
        if (!token.IsCancellationRequested) { List = result; Status = TrustTexts.ListStatus(result); }
    }

    private void Finish(CancellationToken token)
    {
        Busy = false;
        if (!token.IsCancellationRequested) Changed?.Invoke();
    }

    public void Dispose()
    {
        if (_disposed) return; _disposed = true; _stop.Cancel(); _stop.Dispose();
        // The close is not awaited, and CloseAsync swallows every exception, so the discarded task
        // never surfaces a fault.
        if (_link is { } link) { _link = null; _ = CloseAsync(link); }
    }
    private static async Task CloseAsync(ITrustLink link)
    { try { await link.DisposeAsync().ConfigureAwait(false); } catch (Exception) { } }
    private static (string, string) Pair(TrustListEntry entry)
        => (entry.AccountKey, entry.ClientKey.ToLowerInvariant());

    private sealed class TrustLink : ITrustLink, IAsyncDisposable
    {
        private ClientSignaling _signaling; private RemoteSession _session;
        public TrustLink(ClientSignaling signaling, RemoteSession session)
        { _signaling = signaling; _session = session; }
        public Task<TrustListResult> ListAsync(CancellationToken cancellationToken)
            => _session.RequestTrustListAsync(cancellationToken);
        public Task<TrustChangeResult> AddAsync(string accountKey, string windowsUser,
            TrustScope scope, string clientKey, CancellationToken cancellationToken)
            => _session.AddTrustAsync(accountKey, windowsUser, scope, clientKey, cancellationToken);
        public Task<TrustChangeResult> RemoveAsync(string accountKey, TrustScope scope,
            string clientKey, CancellationToken cancellationToken)
            => _session.RemoveTrustAsync(accountKey, scope, scope == TrustScope.Device ? clientKey : string.Empty,
                cancellationToken);
        public async ValueTask DisposeAsync()
        {
            // The session is closed before the signaling it runs over, and the signaling is closed
            // even if that fails.
            try { await _session.DisposeAsync().ConfigureAwait(false); }
            finally { await _signaling.DisposeAsync().ConfigureAwait(false); }
        }
    }
}
