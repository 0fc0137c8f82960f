/*
 * Keeps a growing copy of the account's session journal, plus a thin local-network prompt. A read
 * marks Loading under the lock and raises Changed. It then asks the API for PageSize entries,
 * converts them and either replaces or merges the kept list, then raises Changed again. Failures
 * go through Stop instead. Only one read runs at a time.
 */
using Galnevia.Client.UI;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.Shell;

/// <summary>
/// The account's connection journal, kept for the page that shows it:
/// newest first, and more of it whenever the bottom is reached.
/// </summary>
/// <remarks>
/// Everything seen is kept, so that filtering needs no new request.
/// Paging goes on from the start moment of the oldest entry seen, and
/// the pages sit under a small lock: filtering can happen while a page
/// is still coming in.
/// </remarks>
internal sealed class JournalShell
{
    /// <summary>
    /// The usual number of entries per page.
    /// </summary>
    public const int DefaultPageSize = 100;

    private readonly ShellAccount _account;
    private readonly JournalShellOptions _options;
    private readonly Lock _gate = new();
    /// <summary>
    /// Replaced as a whole under the lock and never changed in place, so a list handed out by Items
    /// stays as it was while later pages arrive.
    /// </summary>
    private IReadOnlyList<JournalItem> _items = [];
    private string? _problem;
    private bool _loading;
    private bool _hasMore;

    /// <summary>
    /// A new shell over <paramref name="account"/>, reading its entries
    /// in pages of <paramref name="options"/>' size. Nothing is read
    /// until it is asked.
    /// </summary>
    public JournalShell(ShellAccount account, JournalShellOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(account);
        _account = account;
        _options = options ?? new JournalShellOptions();
        ArgumentOutOfRangeException.ThrowIfLessThan(_options.PageSize, 1, nameof(options));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(_options.PageSize, 500, nameof(options));
    }

    /// <summary>Everything seen so far, newest first.</summary>
    public IReadOnlyList<JournalItem> Items { get { using (_gate.EnterScope()) { return _items; } } }
    /// <summary>True while a page is still being read.</summary>
    public bool Loading { get { using (_gate.EnterScope()) { return _loading; } } }
    /// <summary>True when the last page asked for was the full one, so
    /// that more may be waiting at the server.</summary>
    public bool HasMore { get { using (_gate.EnterScope()) { return _hasMore; } } }
    /// <summary>Why the journal could not be read, or null.</summary>
    public string? Problem { get { using (_gate.EnterScope()) { return _problem; } } }

    /// <summary>
    /// Raised when a read starts and when it ends, whether a page came
    /// in or failed. Filtering does not raise it.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// The entries that pass <paramref name="filter"/>, newest first, in
    /// a copy of their own, since new entries may already be coming in.
    /// </summary>
    public IReadOnlyList<JournalItem> Shown(JournalFilter filter)
    {
        var shown = new List<JournalItem>();
        // Items is read once, under one lock, and the filter runs on that snapshot outside the
        // lock.
        shown.AddRange(Items.Where(item => item.Passes(filter)));
        return shown.AsReadOnly();
    }

    /// <summary>Read the newest page again, in place of all that is
    /// kept; true when it came in.</summary>
    public Task<bool> RefreshAsync(CancellationToken cancellationToken = default)
        => ReadAsync(more: false, cancellationToken);

    /// <summary>Read the next, older page; false when the bottom has
    /// been reached, nothing has been read yet, or a page is already
    /// being read. What is already known is kept.</summary>
    public Task<bool> LoadMoreAsync(CancellationToken cancellationToken = default)
    {
        using (_gate.EnterScope())
        {
            if (!_hasMore || _items.Count == 0) return Task.FromResult(false);
        }
        return ReadAsync(more: true, cancellationToken);
    }

    private async Task<bool> ReadAsync(bool more, CancellationToken cancellationToken)
    {
        IReadOnlyList<SessionJournalEntry> page;
        IReadOnlyList<JournalItem> items;
        string thisNumber;
        using (_gate.EnterScope())
        {
            // A second read while one runs returns false at once and raises no Changed.
            if (_loading) return false;
            _loading = true;
            _problem = null;
        }
        // Handlers run outside the lock, so they can read the properties and see Loading true.
        Changed?.Invoke();
        try
        {
            // Kept inside the try so that a failing number lookup is reported as a Problem like a
            // failed request; with no ThisInstall the number is empty.
            thisNumber = _options.ThisInstall is null ? "" : _options.ThisNumber?.Invoke() ?? "";
            page = await _account.Api.GetSessionsAsync(
                    _options.PageSize,
                    more && _items.Count > 0 ? _items[^1].Entry.StartedAt : null,
                    cancellationToken)
                .ConfigureAwait(false);
            items = page.Select(entry => JournalItem.From(entry, _options.ThisInstall, _options.ThisDevice, thisNumber)).ToArray();
        }
        catch (Exception error)
        {
            // Kept entries and HasMore stay as they were; a cancelled read also lands here, its
            // message becoming the Problem.
            Stop(error.Message);
            return false;
        }

        // Pages may overlap where entries share a start moment; an entry
        // is not shown a second time.
        var ids = _items.Count == 0 ? [] : _items.Select(item => item.Id).ToHashSet();
        // HashSet.Add is false for an id already kept or already met earlier in this page, so each
        // id is accepted once.
        var accepted = items.Where(item => ids.Add(item.Id)).ToArray();

        using (_gate.EnterScope())
        {
            // Paging on merges and re-sorts by start moment, then by id in ordinal order, so
            // entries with the same start keep one fixed order; a refresh takes the new page
            // alone.
            _items = more && _items.Count > 0
                ? _items.Concat(accepted).OrderByDescending(static item => item.Entry.StartedAt)
                    .ThenByDescending(static item => item.Id, StringComparer.Ordinal).ToList()
                : items;
            // Judged on the raw page, not on what survived: with PageSize 100, a page of 100
            // leaves more to fetch, one of 37 ends paging.
            _hasMore = page.Count >= _options.PageSize;
            _loading = false;
        }
        Changed?.Invoke();
        return true;
    }

    private void Stop(string problem)
    {
        using (_gate.EnterScope())
        {
            _loading = false;
            _problem = problem;
        }
        Changed?.Invoke();
    }
}

/// <summary>
/// Asks the system for access to the local network, and logs its
/// answer.
/// </summary>
internal sealed class LocalNetworkPrompt(Action<string>? log = null) : ILocalNetworkAccess
{
    public async Task PromptAsync(CancellationToken cancellationToken)
    {
        var result = await Galnevia.Client.Core.Network.LocalNetworkAccess.PromptAsync(cancellationToken).ConfigureAwait(false);
        // The prompt's result is only logged through its ToString; a failure from the system
        // prompt reaches the caller.
        log?.Invoke(result.ToString());
    }
}
