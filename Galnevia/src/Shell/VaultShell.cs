/*
 * Keeps the saved sign-ins and keys on this computer reconciled with the account's backup. The
 * constructor wires three pieces into a VaultSync: a file-backed local store, a cache file in the
 * state directory, and the account's API. Runs enter RunAsync from four places: ListRead once, a
 * one-shot timer that Touched restarts on each call, an optional repeating timer, and SignOutAsync
 * with a deadline. `_gate` guards the disposed flag and the one-shot timer. `_stop` lets Dispose
 * cancel every run in flight. The account key is worked out on the first run that finds one, then
 * reused.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Vault;
using Galnevia.Client.Settings;

namespace Galnevia.Client.Shell;

// The vault on the computer in use: it reads the list given the app's sign-in, writes what the person
// changes there, and reconciles with the backup.
internal sealed class VaultShell : IDisposable
{
    private readonly ShellAccount _account;
    private readonly VaultShellOptions _options;
    private readonly FileVaultLocal _local;
    private readonly VaultSync _sync;
    /// <summary>
    /// Null when `Every` is zero or negative, so no periodic runs happen.
    /// </summary>
    private readonly ITimer? _every;
    /// <summary>
    /// Cancelled only by Dispose; every run links its own token to this one.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly Lock _gate = new();
    /// <summary>
    /// The pending push from Touched; each call replaces it, so only the latest one fires.
    /// </summary>
    private ITimer? _soon;
    /// <summary>
    /// Null until a run resolves a key; runs come from timer threads, hence the Volatile reads and
    /// writes.
    /// </summary>
    private string? _accountKey;
    /// <summary>
    /// Used only to decide whether a run is worth a log line.
    /// </summary>
    private VaultSyncOutcome? _lastOutcome;
    private bool _listRead;
    private bool _namesNoAccount;
    private bool _disposed;

    public VaultShell(ShellAccount account, VaultShellOptions options)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(options);
        _account = account;
        _options = options;

        // When no store is supplied, one protected file store is created here, and the lambda
        // hands FileVaultLocal that same instance every time.
        var logins = options.Logins ?? new ProtectedFileLoginStore(options.StateDirectory, log: options.Log);
        _local = new FileVaultLocal(
            options.Settings,
            () => logins,
            options.KeyFolder ?? Galnevia.Client.Core.Ssh.SshKeyBank.DefaultFolder(),
            saveSettings: () => options.Store.TrySave(options.Settings),
            deleteKeys: options.DeletesKeys,
            settingsContext: options.SettingsContext);

        var cache = new VaultCache(
            Path.Combine(options.StateDirectory, "vault.bin"),
            protector: null,
            warn: text => Log("The vault cache: " + text));

        _sync = new VaultSync(
            options.Api ?? account.Api, _local, cache,
            text => Log(text));
        // With no periodic timer, runs come only from ListRead, Touched and SignOutAsync.
        if (options.Every > TimeSpan.Zero)
        {
            _every = options.Time.CreateTimer(
                _ => _ = RunAsync(),
                state: null, options.Every, options.Every);
        }
    }

    // Raised when a run changed what is kept on this computer; the window's to repaint.
    public event Action? Changed;

    // Starts the first run as soon as the app's sign-in is known. Exactly once.
    public void ListRead()
    {
        lock (_gate)
        {
            if (_listRead || _disposed)
            {
                return;
            }
            _listRead = true;
        }
        // Started outside the lock, because the run awaits and a lock statement cannot span an
        // await.
        _ = RunAsync();
    }

    // A whole-list edit asks for a push soon after: many clicks in one moment are one request at the
    // end of them, and a run already going is not cut short for it.
    public void Touched()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // Disposing the old timer restarts the countdown: with a 2 s Delay, three calls 100 ms
            // apart fire once, 2 s after the third.
            _soon?.Dispose();
            _soon = _options.Time.CreateTimer(
                _ => _ = RunAsync(),
                state: null, _options.Delay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Returns null when disposed, when the sign-in names no account, when cancelled, or when the
    /// run fails; `limit` bounds only this run.
    /// </summary>
    public async Task<VaultSyncResult?> RunAsync(TimeSpan? limit = null)
    {
        CancellationToken stop;
        lock (_gate)
        {
            if (_disposed)
            {
                return null;
            }
            // The token is taken under the lock, so a Dispose that comes afterwards still cancels
            // this run through it.
            stop = _stop.Token;
        }
        try
        {
            // The linked source adds the optional deadline without ever cancelling `_stop` itself.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(stop);
            if (limit is { } cut)
            {
                linked.CancelAfter(cut);
            }
            // The account is read once. Signing in to another server is a different account (its own
            // bank file and its own vault), so within one sign-in the account does not change.
            var account = Volatile.Read(ref _accountKey);
            if (account is null)
            {
                var url = _account.ServerUrl;
                var token = await _account.Tokens.GetAccessTokenAsync(cancellationToken: linked.Token).ConfigureAwait(false);
                // A null key is not cached, so every later run asks again.
                account = VaultAccount.KeyOf(url, token);
                if (account is null)
                {
                    // A sign-in that names no account cannot be looked up in the bank. That is said
                    // once: this repeats every few seconds, and the same line every few seconds would
                    // be noise that is never read.
                    if (!_namesNoAccount)
                    {
                        _namesNoAccount = true;
                        Log("The vault is not kept in step: the sign-in names no account");
                    }
                    return null;
                }
                Volatile.Write(ref _accountKey, account);
            }

            // The token goes to SyncAsync and not to Task.Run, so cancellation is seen inside the sync rather
            // than stopping it from being scheduled.
            var result = await Task.Run(() => _sync.SyncAsync(account, linked.Token), CancellationToken.None)
                .ConfigureAwait(false);

            // A run that changed nothing and ended as the last one did says nothing: the log is read
            // when something is wrong, not to count the heartbeats of a healthy vault.
            if (result.LocalChanged || result.Outcome != _lastOutcome)
            {
                Log($"The vault is {result.Outcome}{(result.LocalChanged ? "; this computer was changed by it" : string.Empty)}");
            }
            // Recorded even when nothing was logged, so the comparison is always against the
            // previous run.
            _lastOutcome = result.Outcome;
            if (result.LocalChanged)
            {
                // Raised on whatever thread the continuation ran on (ConfigureAwait(false)), so
                // subscribers must move to the UI thread themselves.
                Changed?.Invoke();
            }
            return result;
        }
        catch (OperationCanceledException)
        {
            // A run cut short at sign-out, or shut down: the next run in does what this one did not.
            return null;
        }
        catch (Exception ex) when (ex is SignedOutException or TokenRefreshException or ObjectDisposedException)
        {
            // The vault is kept in step while there is a sign-in: one that has gone is waited for,
            // and tries again. What is on the disk stays where it is.
            Log("The vault could not be reached for now: " + ex.GetType().Name);
            return null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A file kept in place by someone else, or a folder gone away mid-write: recoverable at
            // the next run, and never shown as an error about the whole application.
            Log("A run of the vault failed: " + ex.GetType().Name);
            return null;
        }
    }

    // Sign-out runs once more, bounded by the sign-out limit: what this computer has goes up if the
    // backup can be reached in time. The deadline is a bound on how long sign-out waits, not a promise
    // that every upload has finished.
    public Task SignOutAsync() => RunAsync(_options.SignOutLimit);

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Cleared under the lock, so a racing Touched sees `_disposed` and cannot create a new
            // timer.
            _soon?.Dispose();
            _soon = null;
        }
        // The timers stop first, then runs in flight are cancelled, then the local store is
        // closed.
        _every?.Dispose();
        _stop.Cancel();
        _local.Close();
    }

    /// <summary>
    /// A no-op when no log callback was given.
    /// </summary>
    private void Log(string text) => _options.Log?.Invoke(text);
}
