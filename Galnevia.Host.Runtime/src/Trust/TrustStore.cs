/*
 * Holds the trusted accounts as last read through TrustFile, rereading the file on every public
 * lookup, on watcher events and on a timer. Each new state goes through SetState under _gate.
 * SetState compares its trusted entries with the previous state's, keeps one cancellation source
 * per entry and returns a Change. Complete then runs outside the lock: it cancels the sources of
 * removed entries, logs additions and removals and releases the queued notification. Edits take a
 * writer from TrustFile before the lock, apply a snapshot transformation through
 * TrustFile.ChangeLocked and adopt the state it wrote.
 */
using Galnevia.Host.Core;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime.Trust;

/// <summary>The trusted client accounts, and the live file that records them.</summary>
/// <remarks>
/// The record can be changed from another process, so it is reread whenever the file changes and
/// at a fixed interval; an entry that leaves the record revokes the leases taken under it.
/// </remarks>
public sealed class TrustStore : IDisposable
{
  /// <summary>
  /// Used as both the first delay and the period of the reload timer.
  /// </summary>
  private static readonly TimeSpan ReloadEvery = TimeSpan.FromSeconds(5);

  /// <summary>
  /// Warnings about an unprotected record or a foreign registration are dropped if one of the same
  /// kind was logged less than this long ago.
  /// </summary>
  private static readonly TimeSpan WarnEvery = TimeSpan.FromMinutes(1);

  private readonly string _directory;
  private readonly string _deviceId;
  private readonly ILogger _logger;
  private readonly TimeProvider _time;
  /// <summary>
  /// Passed through to every TrustFile call; the public constructor leaves it null.
  /// </summary>
  private readonly TrustFile.Access? _access;
  private readonly FileSystemWatcher? _watcher;
  private readonly ITimer _timer;

  /// <summary>
  /// Guards _state, _revocations, _lastWhole, the warning times and _disposed; cancellation, entry
  /// logging and notification release happen after it is released.
  /// </summary>
  private readonly object _gate = new();
  private TrustFile.State _state;
  /// <summary>
  /// Holds one source for each entry of the current trusted list; every lease under an entry
  /// carries its token, so cancelling the source revokes them all at once.
  /// </summary>
  private readonly Dictionary<TrustEntry, CancellationTokenSource> _revocations = [];
  /// <summary>
  /// Tail of the notification chain; each new notification awaits it, so handlers see changes in
  /// the order the states were set.
  /// </summary>
  private Task _notifications = Task.CompletedTask;

  /// <remarks>
  /// The trusted entries of the last whole record read; absent while the record belongs to another
  /// registration.
  /// </remarks>
  private IReadOnlyList<TrustEntry>? _lastWhole;

  private DateTimeOffset? _lastProtectionWarning;
  private DateTimeOffset? _lastRegistrationWarning;
  private bool _disposed;

  public TrustStore(string dataDirectory, ILogger logger, TimeProvider time)
      : this(dataDirectory, HostConfig.Load(dataDirectory).DeviceId, logger, time) { }

  internal TrustStore(
      string dataDirectory,
      string deviceId,
      ILogger logger,
      TimeProvider time,
      TrustFile.Access? access = null)
  {
    ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
    ArgumentException.ThrowIfNullOrEmpty(deviceId);

    // Resolved once, so the watcher and every TrustFile call use the same absolute directory.
    _directory = Path.GetFullPath(dataDirectory);
    _deviceId = deviceId;
    _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    _time = time ?? throw new ArgumentNullException(nameof(time));
    _access = access;
    _state = TrustFile.Load(_directory, _deviceId, _access);
    // Without a baseline here, the first whole reread after a failed or foreign start logs every
    // entry as added but hands handlers no changes.
    _lastWhole = _state.IsWhole && !_state.RegistrationMismatch ? _state.Snapshot.Trusted : null;
    // No previous state, so any error in the first read is logged.
    LogReadProblem(_state, previous: null);
    // SetState only adds or removes sources for differences, so every entry in the snapshot must
    // start with one for Find to index _revocations directly.
    foreach (var entry in _state.Snapshot.Trusted)
    {
      _revocations.Add(entry, new CancellationTokenSource());
    }

    if (Directory.Exists(_directory))
    {
      try
      {
        // Watching security changes too means a change to the file's protection triggers a reread.
        _watcher = new FileSystemWatcher(_directory, "trust.json")
        {
          NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite |
              NotifyFilters.Security,
        };
        _watcher.Changed += (_, _) => Refresh();
        _watcher.Created += (_, _) => Refresh();
        _watcher.Deleted += (_, _) => Refresh();
        _watcher.Renamed += (_, _) => Refresh();
        // An error, such as an overflowed buffer, also leads to a full reread, so no change is
        // lost with it.
        _watcher.Error += (_, _) => Refresh();
        _watcher.EnableRaisingEvents = true;
      }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
      {
        _watcher?.Dispose();
        _watcher = null;

        // The timer below is still the safety net: a missed notification cannot leave the record
        // stale for long.
        _logger.LogWarning(exception, "The record of trust could not be watched");
      }
    }

    // The store is passed as timer state, so the static callback captures nothing.
    _timer = _time.CreateTimer(
        static store => ((TrustStore)store!).Refresh(), this, ReloadEvery, ReloadEvery);
    // Writes out a binding carried by the first read, if there is one.
    PersistBinding();
  }

  /// <summary>Raised with what the record gained and lost.</summary>
  public event Action<TrustExternalChange>? ExternalChange;

  /// <summary>
  /// Awaited after every whole reread from outside, even one that changed nothing.
  /// </summary>
  internal event Func<TrustExternalChange, Task>? WholeSnapshotReloaded;

  /// <summary>The record as last read, when it was read whole.</summary>
  internal TrustSnapshot? CurrentWholeSnapshot
  {
    get
    {
      lock (_gate)
      {
        return _state.IsWhole ? _state.Snapshot : null;
      }
    }
  }

  /// <summary>True while the current bytes from outside are not a readable trust record.</summary>
  public bool IsBroken => Read().Broken;

  /// <summary>The trust granted to an account, if there is any.</summary>
  public TrustLease? Find(string accountKey, string clientKey)
  {
    TrustLease? lease = null;
    Change? change;

    lock (_gate)
    {
      ObjectDisposedException.ThrowIf(_disposed, this);

      // Rereads first so the lookup sees the file as it is now; the resulting change is completed
      // after the lock.
      change = Reload();
      var trusted = _state.Snapshot.Trusted;
      // An account-wide entry wins for any client; only without one must a device entry also match
      // the client key. Example: with (A, account) and (A, device, C1) trusted, Find(A, C2)
      // returns the account entry.
      var entry =
          trusted.FirstOrDefault(candidate => candidate.AccountKey == accountKey &&
              candidate.Scope == "account") ??
          trusted.FirstOrDefault(candidate => candidate.AccountKey == accountKey &&
              candidate.Scope == "device" && candidate.ClientKey == clientKey);
      if (entry is not null)
      {
        lease = new TrustLease(entry, _revocations[entry].Token);
      }
    }

    // Outside the lock, so revocation callbacks and logging never run while holding _gate.
    Complete(change);
    return lease;
  }

  /// <summary>Trusts an account that connected but was not recognized.</summary>
  public TrustAddOutcome Add(TrustEntry entry) =>
      Edit(TrustAddOutcome.Broken, snapshot => TrustFile.AddEntry(snapshot, entry));

  /// <summary>
  /// Trusts an account that has been seen or trusted before as the given Windows account, and
  /// returns the outcome alongside the entry itself.
  /// </summary>
  internal (TrustAddOutcome? Outcome, TrustEntry? Entry) AddSeen(
      string accountKey,
      WindowsAccount windowsAccount,
      string scope,
      string clientKey)
  {
    // Taken once, before waiting for the writer.
    var now = _time.GetUtcNow();
    return Edit<(TrustAddOutcome?, TrustEntry?)>(
        (TrustAddOutcome.Broken, null),
        snapshot =>
        {
          var seen = snapshot.Seen.FirstOrDefault(entry =>
              entry.AccountKey == accountKey && entry.ClientKey == clientKey);
          var trusted = snapshot.Trusted.FirstOrDefault(entry =>
              entry.AccountKey == accountKey && entry.ClientKey == clientKey);
          // Neither record exists, so the snapshot is left as it was and the result is (null,
          // null).
          if (seen is null && trusted is null)
          {
            return (snapshot, (null, null));
          }

          // Names come from the seen record, else from the trusted one; identity comes from the
          // given Windows account.
          var entry = new TrustEntry(
              accountKey,
              seen?.Account ?? trusted!.Account,
              seen?.Client ?? trusted!.Client,
              clientKey,
              windowsAccount.Name,
              "owner",
              now,
              scope,
              windowsAccount.Sid,
              windowsAccount.Domain);
          var (next, outcome) = TrustFile.AddEntry(snapshot, entry);
          return (next, (outcome, entry));
        });
  }

  /// <summary>Withdraws trust from an account.</summary>
  public TrustRemoval Remove(string accountKey, string scope, string clientKey) =>
      Remove(accountKey, scope, clientKey, null);

  /// <summary>
  /// keepStateOnFailure: if the result is FailedRemoval, the state the edit read is still adopted.
  /// beforeRevoke runs only if the write revoked an entry, before its tokens are cancelled.
  /// </summary>
  internal TrustRemoval Remove(
      string accountKey,
      string scope,
      string clientKey,
      Action<TrustRemoval>? beforeRevoke) =>
      Edit(
          TrustFile.FailedRemoval,
          snapshot => TrustFile.RemoveEntry(snapshot, accountKey, scope, clientKey),
          beforeRevoke,
          keepStateOnFailure: true);

  /// <summary>Records that an authenticated account connected, without trusting it.</summary>
  public void NoteSeen(TrustSeen seen) =>
      Edit(false, snapshot => (TrustFile.RecordSeen(snapshot, seen), true));

  /// <summary>The record as it stands now.</summary>
  public TrustSnapshot Read()
  {
    TrustSnapshot snapshot;
    Change? change;
    lock (_gate)
    {
      ObjectDisposedException.ThrowIf(_disposed, this);

      change = Reload();
      snapshot = _state.Snapshot;
    }

    Complete(change);
    return snapshot;
  }

  private void PersistBinding()
  {
    // Checked under the gate so that a store that has meanwhile been disposed is one nothing
    // is written through.
    lock (_gate)
    {
      if (_disposed || _state.Binding is null)
      {
        return;
      }
    }

    // An identity edit: ChangeLocked is asked to persist the binding and the snapshot is
    // unchanged.
    Edit(false, snapshot => (snapshot, true), persistBinding: true);
  }

  private T Edit<T>(
      T failed,
      Func<TrustSnapshot, (TrustSnapshot Snapshot, T Result)> edit,
      Action<T>? beforeRevoke = null,
      bool keepStateOnFailure = false,
      bool persistBinding = false)
  {
    TrustFile.Mutation<T> mutation;
    Change? applied;
    Change? appliedWrite;
    // The writer is always taken before _gate and released after it, and every edit follows that
    // order.
    using (var writer = TrustFile.TryAcquire(_directory, _access, out var acquireProblem, out var unprotected))
    {
      lock (_gate)
      {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // No writer: the failed value is returned with the problem, and unprotected marks it as a
        // protection problem.
        mutation = writer is null
            ? new TrustFile.Mutation<T>(failed, null, null, acquireProblem!, unprotected is true)
            : TrustFile.ChangeLocked(_directory, _deviceId, writer,
                _time.GetUtcNow(), failed, edit, false, _state, persistBinding);
        // Adopts the state read before the edit when the edit returned the failed value.
        if (keepStateOnFailure && EqualityComparer<T>.Default.Equals(mutation.Result, failed) &&
            mutation.Before is { } beforeState)
        {
          applied = SetState(beforeState, external: true);
        }
        else
        {
          applied = null;
        }

        // Own writes go in with external false, so SetState reports at most their removals.
        appliedWrite = mutation.Written is { } written ? SetState(written, external: false) : null;
        if (mutation.Written is not null && mutation.Before?.Binding is { } binding)
        {
          foreach (var stillUnresolved in binding.Unresolved)
          {
            // Only the first eight characters of the key are logged, as in LogEntry.
            _logger.LogWarning(
                "trust record {AccountKey}: its account of Windows was not found on this PC by name; it is compared by name",
                stillUnresolved[..Math.Min(stillUnresolved.Length, 8)]);
          }
        }

        if (mutation.Error is { } mutationError)
        {
          if (mutation.Unprotected)
          {
            WarnUnprotected(mutationError);
          }
          else
          {
            _logger.LogWarning(
                "The record of trust could not be changed: {Reason}",
                mutationError);
          }
        }
      }
    }

    // The read state is completed before the written one, so its revocations and notification come
    // first.
    Complete(applied);
    // Runs only if the write revoked something, and before those sources are cancelled.
    if (appliedWrite?.Revoked is { Count: > 0 })
    {
      beforeRevoke?.Invoke(mutation.Result);
    }

    Complete(appliedWrite);
    return mutation.Result;
  }

  /// <remarks>
  /// A watcher notification or a timer tick: there is no caller to hand the result back to.
  /// </remarks>
  private void Refresh()
  {
    try
    {
      Change? raised;
      lock (_gate)
      {
        if (_disposed)
        {
          return;
        }

        raised = Reload(checkContents: true);
      }
      Complete(raised);
      // A reread can bring a binding; PersistBinding returns at once if there is none.
      PersistBinding();
    }
    catch (Exception exception)
    {
      Change? breaking;
      lock (_gate)
      {
        if (_disposed)
        {
          return;
        }

        _logger.LogError(exception, "The record of trust could not be refreshed");
        // The broken state is compared like any other, so entries missing from it are revoked.
        breaking = SetState(
            TrustFile.Broken("the record of trust cannot be read"), external: true);
      }

      Complete(breaking);
    }
  }

  /// <summary>
  /// Reads the file as it stands now, keeping the previous snapshot when the read gave nothing to
  /// trust.
  /// </summary>
  private Change? Reload(bool checkContents = false) =>
      SetState(TrustFile.Load(_directory, _deviceId, _access, _state, checkContents), external: true);

  /// <summary>
  /// Makes <paramref name="state"/> the state this object works from, stating whatever changed about
  /// it and giving back what the change calls for.
  /// </summary>
  private Change? SetState(TrustFile.State state, bool external)
  {
    var previous = _state;
    LogReadProblem(state, previous);
    _state = state;
    // The same object means nothing changed: no comparison and no notification.
    if (ReferenceEquals(state, previous))
    {
      return null;
    }

    var entries = state.Snapshot.Trusted;
    var revoked = new List<CancellationTokenSource>();
    foreach (var removed in previous.Snapshot.Trusted.Except(entries))
    {
      // Removed sources are only collected here; Complete cancels them after the lock is released.
      revoked.Add(_revocations[removed]);
      _revocations.Remove(removed);
    }

    foreach (var added in entries.Except(previous.Snapshot.Trusted))
    {
      _revocations.Add(added, new CancellationTokenSource());
    }

    // A partial read moves sources but reports nothing and keeps _lastWhole. Example: whole {A,B},
    // then partial, then whole {A,C} reports C added and B removed.
    if (!state.IsWhole)
    {
      return new Change(new TrustExternalChange([], []), revoked, null);
    }

    // A foreign registration is compared with nothing and clears the baseline.
    IReadOnlyList<TrustEntry>? before = state.RegistrationMismatch ? null : _lastWhole;
    _lastWhole = state.RegistrationMismatch ? null : entries;
    var changes = state.RegistrationMismatch
        ? new TrustExternalChange([], [])
        : new TrustExternalChange(
            entries.Except(before ?? []).ToArray().AsReadOnly(),
            (before ?? []).Except(entries).ToArray().AsReadOnly());
    TaskCompletionSource? gate = null;
    // Notifies for outside rereads, and for own writes only when the previous state was not whole
    // or was foreign. In that case only removals are passed on, and nothing at all without a
    // baseline.
    if (external || !previous.IsWhole || previous.RegistrationMismatch)
    {
      var own = before is null
          ? new TrustExternalChange([], [])
          : (external ? changes : new TrustExternalChange([], changes.Removed));
      // WholeSnapshotReloaded is queued for every such state, ExternalChange only when there is
      // something to report.
      if (WholeSnapshotReloaded is not null || (ExternalChange is not null && HasChanges(own)))
      {
        // Continuations run asynchronously, so TrySetResult in Complete never runs handlers inline
        // on the caller's thread.
        gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Chained under the lock, so notification order matches the order of states.
        _notifications = NotifyAsync(_notifications, gate.Task, own);
      }
    }

    return new Change(changes, revoked, gate);
  }

  /// <remarks>
  /// Notifications are handed on in order, each after the previous one and after the change it
  /// belongs to has been completed.
  /// </remarks>
  private async Task NotifyAsync(
      Task previous,
      Task ready,
      TrustExternalChange entries)
  {
    await previous.ConfigureAwait(false);
    // Waits until Complete has run for this change, so revocations and logging precede handlers.
    await ready.ConfigureAwait(false);
    try
    {
      if (HasChanges(entries))
      {
        ExternalChange?.Invoke(entries);
      }

      var reloaded = WholeSnapshotReloaded;
      if (reloaded is not null)
      {
        await reloaded(entries).ConfigureAwait(false);
      }
    }
    catch (Exception exception)
    {
      // A failing handler is logged; later notifications in the chain still run.
      _logger.LogWarning(exception, "A handler for an external change to the record of trust failed");
    }
  }

  private static bool HasChanges(TrustExternalChange entries) =>
      entries.Added.Count != 0 || entries.Removed.Count != 0;

  private void Complete(Change? change)
  {
    if (change is null)
    {
      return;
    }

    foreach (var source in change.Revoked)
    {
      try
      {
        // Cancel runs the token's callbacks at once and gathers their exceptions into one
        // AggregateException.
        source.Cancel();
      }
      catch (AggregateException)
      {
        _logger.LogWarning("A handler for trust revocation failed");
      }
      finally
      {
        source.Dispose();
      }
    }
    foreach (var entry in change.Entries.Added)
    {
      LogEntry("added", entry);
    }

    foreach (var entry in change.Entries.Removed)
    {
      LogEntry("removed", entry);
    }

    // Released last, after cancellation and logging.
    change.Notification?.TrySetResult();
  }

  private sealed record Change(
      TrustExternalChange Entries,
      List<CancellationTokenSource> Revoked,
      TaskCompletionSource? Notification);

  private void LogEntry(string action, TrustEntry entry)
  {
    _logger.LogInformation(
        "Trust {Action}: '{Account}' from '{Client}' ({AccountKey}), {How}",
        action,
        entry.Account,
        entry.Client,
        entry.AccountKey[..Math.Min(entry.AccountKey.Length, 8)],
        entry.How);
  }

  /// <summary>Logs what is newly wrong with the record.</summary>
  private void LogReadProblem(TrustFile.State state, TrustFile.State? previous)
  {
    if (state.Unprotected)
    {
      WarnUnprotected(state.Error!);
      return;
    }

    // Logged at most once per WarnEvery while the mismatch lasts.
    if (state.RegistrationMismatch)
    {
      var now = _time.GetUtcNow();
      if (_lastRegistrationWarning is { } last && now - last < WarnEvery)
      {
        return;
      }

      _lastRegistrationWarning = now;
      _logger.LogWarning("the record of trust belongs to another registration of this PC: nobody is trusted");
      return;
    }

    // Other errors are logged only when the text differs from the previous state's, so repeated
    // rereads stay quiet.
    if (state.Error is { } error && error != previous?.Error)
    {
      _logger.LogWarning("{Reason}", error);
    }
  }

  private void WarnUnprotected(string reason)
  {
    var now = _time.GetUtcNow();
    if (_lastProtectionWarning is { } last && now - last < WarnEvery)
    {
      return;
    }

    _lastProtectionWarning = now;
    _logger.LogWarning("the record of trust is not protected: {Reason}", reason);
  }

  public void Dispose()
  {
    lock (_gate)
    {
      if (_disposed)
      {
        return;
      }

      _disposed = true;
      // Sources are disposed without being cancelled, so disposal does not revoke existing leases.
      foreach (var source in _revocations.Values)
      {
        source.Dispose();
      }

      _revocations.Clear();
    }

    // Outside the lock; a callback still running sees _disposed and returns.
    _watcher?.Dispose();
    _timer.Dispose();
  }
}
