/*
 * Turns client keyboard layout tables into Windows layouts the host can switch to, and removes the
 * loads it made once they are no longer needed. PrepareAsync merges requests by table id and
 * queues each new table for one dedicated thread. That thread first looks for an identical stock
 * layout, then asks the supervisor link to install a copy and loads it, and otherwise picks a
 * similar loaded or registered stock layout. Activation, restore, unloading and startup or exit
 * cleanup all run as work posted to the input injector thread, through KeyboardLayoutSwitch. Two
 * locks guard the shared state: _loadsGate guards load bookkeeping and, wherever both are held, is
 * taken before _gate, which guards the prepared entries and their holders.
 */
#pragma warning disable CA1416 // Keyboard layouts are Windows-only.

using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Input;
using Galnevia.Host.Platform.Sessions;
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Supervisor;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Prepares keyboard layout requests on their own thread and applies them on the
/// injector thread. Copies of client layouts are installed and released through the supervisor.
/// </summary>
internal sealed class WindowsKeyboardLayouts : IKeyboardLayouts, IDisposable
{
    /// <summary>
    /// Startup cleanup runs only if the injector starts it within this limit, and the constructor
    /// waits no longer than this for it.
    /// </summary>
    private static readonly TimeSpan CrashLimit = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Upper bound on how long Dispose waits for exit cleanup on the injector thread.
    /// </summary>
    private static readonly TimeSpan ExitLimit = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Overall bound on ReleaseAsync, covering the unload step and every supervisor release after
    /// it.
    /// </summary>
    private static readonly TimeSpan ReleaseLimit = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Bound on one supervisor release answer, and on the unload wait before a cancelled
    /// preparation's copy is released.
    /// </summary>
    private static readonly TimeSpan ReleaseAnswerLimit = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Key output value that HasDeadOutput treats as a dead key.
    /// </summary>
    private const int DeadOutput = 1;

    private readonly ISupervisorLink _link;
    private readonly InputInjector _injector;
    private readonly IKeyboardWin32 _win32;
    private readonly IWindowsLayoutReader _reader;
    private readonly string _dataDirectory;
    private readonly int _sessionId;
    private readonly ILogger _logger;
    /// <summary>
    /// Attaches the calling preparation thread to the input desktop; a false result makes the
    /// current preparation fail.
    /// </summary>
    private readonly Func<bool> _attachPreparation;
    /// <summary>
    /// When false, no install is requested and the preparation goes straight to a similar stock
    /// layout with reason Unsupported.
    /// </summary>
    private readonly bool _canCopy;
    private readonly Func<(int? PolicyState, uint? RawOptions)> _readCodeIntegrity;
    private readonly KeyboardLayoutSwitch _switch;

    private readonly Lock _gate = new();
    /// <summary>
    /// Maps a table id to its shared preparation; an entry stays while it has holders, and Activate
    /// and UnloadUnused treat its layout as in use.
    /// </summary>
    private readonly Dictionary<string, Preparation> _prepared = [];
    /// <summary>
    /// Preparations waiting for the dedicated thread; Dispose stops further adding.
    /// </summary>
    private readonly BlockingCollection<Preparation> _queue = [];
    private readonly Lock _loadsGate = new();
    /// <summary>
    /// Stock HKLs newly loaded during preparation, guarded by _loadsGate until AdoptStockLoads
    /// moves them into the switch's own set on the injector thread.
    /// </summary>
    private readonly HashSet<nint> _newStockLoads = [];
    /// <summary>
    /// HKLs of installed copies loaded here; exit cleanup unloads them all, and each unload step
    /// trims the set to what is still loaded.
    /// </summary>
    private readonly HashSet<nint> _copyLoads = [];
    /// <summary>
    /// Layout last activated, set and cleared on the injector thread and used to label switch
    /// outcomes.
    /// </summary>
    private PreparedKeyboardLayout? _active;
    /// <summary>
    /// Keeps the code integrity state to one log entry per instance.
    /// </summary>
    private bool _loggedCodeIntegrity;
    /// <summary>
    /// Volatile so ReleaseCopyAsync and the preparation catch blocks can read it without taking
    /// _gate.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Production wiring: it attaches through InputDesktop, allows copies only on x64 hosts and
    /// reads code integrity through WindowsKeyboardWin32.
    /// </summary>
    public WindowsKeyboardLayouts(
        ISupervisorLink link,
        InputInjector injector,
        IKeyboardWin32 win32,
        IWindowsLayoutReader reader,
        string dataDirectory,
        int sessionId,
        ILogger logger)
        : this(
            link,
            injector,
            win32,
            reader,
            dataDirectory,
            sessionId,
            logger,
            () => Galnevia.Host.Platform.Sessions.InputDesktop.TryAttachCurrentThread(out _, out _),
            RuntimeInformation.OSArchitecture == Architecture.X64,
            WindowsKeyboardWin32.ReadCodeIntegrity)
    {
    }

    internal WindowsKeyboardLayouts(
        ISupervisorLink link,
        InputInjector injector,
        IKeyboardWin32 win32,
        IWindowsLayoutReader reader,
        string dataDirectory,
        int sessionId,
        ILogger logger,
        Func<bool> attachPreparation,
        bool canCopy,
        Func<(int? PolicyState, uint? RawOptions)> readCodeIntegrity)
    {
        _link = link ?? throw new ArgumentNullException(nameof(link));
        _injector = injector ?? throw new ArgumentNullException(nameof(injector));
        _win32 = win32 ?? throw new ArgumentNullException(nameof(win32));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        _dataDirectory = dataDirectory;
        _sessionId = sessionId;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _attachPreparation = attachPreparation ?? throw new ArgumentNullException(nameof(attachPreparation));
        _canCopy = canCopy;
        _readCodeIntegrity = readCodeIntegrity ?? throw new ArgumentNullException(nameof(readCodeIntegrity));
        // The switch carries out the actual layout changes; its first activation saves the restore
        // target, and its outcomes become StateChanged events.
        _switch = new KeyboardLayoutSwitch(win32, logger);
        _switch.FirstActivation += SaveRestoreTarget;
        _switch.OutcomeChanged += OnSwitchOutcome;
        // Routes the injector's key-down and tick hooks to the switch.
        _injector.BeforeKeyDown = _switch.BeforeKeyDown;
        _injector.Tick = _switch.Tick;

        // The deadline is fixed before posting, so cleanup that the injector reaches only after
        // the constructor has stopped waiting is skipped rather than run late. For example,
        // posting at tick 5000 gives a deadline of 6000, and work starting at 6200 does nothing.
        var until = Environment.TickCount64 + (long)CrashLimit.TotalMilliseconds;
        WaitForInjector(QueueOnInjector("startup cleanup", () =>
        {
            if (Environment.TickCount64 < until)
            {
                CleanupAtStart();
            }
        }), CrashLimit, "startup cleanup");
        // The preparation thread starts only after the startup cleanup wait has ended.
        DedicatedThread.Run("keyboard-layouts", ProcessPreparations);
    }

    /// <summary>
    /// Reports the state of the activated layout. May be raised on any thread.
    /// </summary>
    public event Action<PreparedKeyboardLayout, KeyboardLayoutResult, KeyboardLayoutReason>? StateChanged;

    /// <summary>
    /// Requests for the same table id share one Preparation and one task, so each table is prepared
    /// once. Each call adds a holder, which ReleaseAsync later removes. The shared work is
    /// cancelled only when every holder still waiting has cancelled.
    /// </summary>
    public Task<PreparedKeyboardLayout> PrepareAsync(KeyboardLayoutTable table, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(table);
        using (_gate.EnterScope())
        {
            // A caller whose token is already cancelled is never counted as a holder.
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<PreparedKeyboardLayout>(cancellationToken);
            }
            if (_disposed)
            {
                // After Dispose the task is cancelled with a token of its own, because the
                // caller's token was not cancelled.
                return Task.FromCanceled<PreparedKeyboardLayout>(new CancellationToken(true));
            }
            // A table already in _prepared is reused, even if it has completed; only a new id is
            // queued.
            if (!_prepared.TryGetValue(table.Id, out var preparation))
            {
                preparation = new Preparation(table);
                _prepared.Add(table.Id, preparation);
                _queue.Add(preparation);
            }
            // The holder is counted under _gate together with the lookup, so ReleaseAsync cannot
            // remove the entry between the two.
            preparation.AddHolder(cancellationToken);
            return preparation.Completion.Task;
        }
    }

    /// <summary>
    /// Runs on the dedicated thread, one preparation at a time, until Dispose completes the queue;
    /// items already queued are still taken and then cancel themselves.
    /// </summary>
    private bool ProcessPreparations()
    {
        foreach (var preparation in _queue.GetConsumingEnumerable())
        {
            Prepare(preparation);
        }
        // Disposing under _gate keeps this apart from PrepareAsync; PrepareAsync checks _disposed
        // under the same lock, so nothing is added after this.
        using (_gate.EnterScope()) { _queue.Dispose(); }
        return true;
    }

    /// <summary>
    /// Tries, in order, an identical stock layout, an installed copy of the table and a similar
    /// stock layout, and completes the shared task with the first that works or with a failure.
    /// Registry reads and loads run under _loadsGate; the supervisor install runs outside it.
    /// queuedReleaseKlid and copyHkl track a copy that still has to be released or unloaded if the
    /// request ends early.
    /// </summary>
    private void Prepare(Preparation preparation)
    {
        var table = preparation.Table;
        string? queuedReleaseKlid = null;
        nint copyHkl = 0;
        try
        {
            ushort language;
            IReadOnlyList<(string Klid, string LayoutId, string Text, bool IsCopy)> registered;
            KeyboardInstallResult install;
            lock (_loadsGate)
            {
                // Cancellation and the desktop attach are checked again each time the lock is
                // entered, because holders may cancel while the lock or the install is being
                // waited on.
                ThrowIfCancelled(preparation);
                AttachPreparation();
                // A language tag with no Windows LANGID fails at once with UnknownLanguage.
                if (!KeyboardLanguage.TryGetLangId(table.Language, out language))
                {
                    Complete(preparation, Failed(table, KeyboardLayoutReason.UnknownLanguage));
                    return;
                }
                registered = _reader.Registered();
                // An identical stock layout needs no copy at all.
                if (FindIdentical(table, registered) is { } identical)
                {
                    Complete(preparation, identical);
                    return;
                }
            }
            ThrowIfCancelled(preparation);
            // This blocking supervisor call is made outside _loadsGate; holding the lock here
            // would stall UnloadUnused on the injector thread for the whole round trip.
            install = _canCopy
                ? Install(table)
                : new KeyboardInstallResult(false, null, "unsupported");
            if (install.Ok)
            {
                var installedKlid = install.Klid?.ToLowerInvariant();
                // Only a KLID that the protocol accepts for release is remembered. Unless it ends
                // up in an activated handle, every later path asks the supervisor to release it.
                if (installedKlid is not null && KeyboardControlProtocol.IsReleaseKlid(installedKlid))
                {
                    queuedReleaseKlid = installedKlid;
                }
            }

            lock (_loadsGate)
            {
            ThrowIfCancelled(preparation);
            AttachPreparation();
            // The copy is used only when its KLID parses as one of ours and carries the requested
            // language.
            if (install.Ok && GalneviaKeyboardIds.TryParseKlid(queuedReleaseKlid, out var copyNumber, out var copyId) &&
                copyId == language)
            {
                // The loaded list is taken before loading, so the handle can record whether this
                // load was new.
                var before = _win32.Loaded();
                var widened = _win32.Load(queuedReleaseKlid, out var loadError);
                // The load may return some other HKL. Only the exact HKL for this copy number and
                // language, compared on its low 32 bits, counts as success.
                if (widened != 0 &&
                    (uint)widened == (uint)GalneviaKeyboardIds.Hkl(copyNumber, language))
                {
                    _copyLoads.Add(widened);
                    copyHkl = widened;
                    // The similar stock layout becomes the handle's fallback KLID, which the
                    // switch receives together with the copy.
                    var similar = SimilarCandidate(language, registered);
                    var handle = new WindowsKeyboardHandle(
                        widened,
                        queuedReleaseKlid,
                        IsCopy: true,
                        !before.Contains(widened),
                        similar?.Klid);
                    // An empty table name is replaced by the language tag, for example "Galnevia:
                    // de-CH".
                    Complete(preparation, new PreparedKeyboardLayout(
                        table.Id,
                        KeyboardLayoutResult.Copy,
                        KeyboardLayoutReason.None,
                        "Galnevia: " + (table.Name.Length == 0 ? table.Language : table.Name),
                        handle));
                    return;
                }
                // A refused or mismatched load is logged, and anything it newly loaded is tracked
                // so that it gets unloaded.
                LogLoadRefusal(queuedReleaseKlid, loadError);
                if (widened != 0 && !before.Contains(widened))
                {
                    // A stock HKL goes into stock tracking. One of our HKLs is unloaded as an
                    // abandoned copy only when no registered entry claims its layout id; otherwise
                    // it is left loaded.
                    if (!GalneviaKeyboardIds.IsGalneviaHkl(widened, out var galneviaNumber))
                    {
                        TrackStock(widened);
                    }
                    else if (!registered.Any(entry => ClaimsLayoutId(entry, GalneviaKeyboardIds.LayoutId(galneviaNumber))))
                    {
                        _copyLoads.Add(widened);
                        copyHkl = widened;
                    }
                }
            }
            ThrowIfCancelled(preparation);
            // On the fallback path any HKL of the unused copy that was loaded is unloaded on the
            // injector thread, and the copy is released after that without blocking here.
            var unloadedCopy = Task.CompletedTask;
            if (copyHkl != 0)
            {
                // A copy that did not become active is no longer needed.
                unloadedCopy = QueueUnload([], copyHkl);
                copyHkl = 0;
            }
            if (queuedReleaseKlid is not null)
            {
                var releaseKlid = queuedReleaseKlid;
                _ = unloadedCopy.ContinueWith(_ => ReleaseCopyAsync(releaseKlid), TaskScheduler.Default);
                queuedReleaseKlid = null;
            }
            // If the install succeeded but the copy could not be used, the reason is
            // InstallFailed; otherwise the supervisor's error string decides it.
            var fallback = install.Ok ? KeyboardLayoutReason.InstallFailed : InstallReason(install.Error!);
            // The similar candidate may still need loading here; if that fails, the request fails
            // with NoLayoutOfLanguage.
            if (SimilarCandidate(language, registered) is { } similarCandidate)
            {
                if (GetStockLayout(similarCandidate.Klid, similarCandidate.Hkl) is { } handle)
                {
                    Complete(preparation, new PreparedKeyboardLayout(
                        table.Id,
                        KeyboardLayoutResult.Similar,
                        fallback,
                        _reader.DisplayName(similarCandidate.Klid) ?? string.Empty,
                        handle));
                    return;
                }
            }
            Complete(preparation, Failed(table, KeyboardLayoutReason.NoLayoutOfLanguage));
            }
        }
        catch (OperationCanceledException cancelled) when (_disposed || preparation.Abandoned)
        {
            // This handler runs only after Dispose or when every holder of the request has
            // cancelled; other cancellations reach the general handler below. After Dispose
            // nothing is unloaded or released here, because exit cleanup unloads every copy and
            // ReleaseCopyAsync returns at once.
            if (!_disposed)
            {
                // The copy is unloaded before the supervisor is asked to release it.
                var unloaded = QueueUnload([], copyHkl);
                if (queuedReleaseKlid is not null)
                {
                    // The release waits for the unload, up to ReleaseAnswerLimit, only when a copy
                    // HKL was actually loaded.
                    if (copyHkl != 0)
                    {
                        WaitForInjector(unloaded, ReleaseAnswerLimit, "cancelled preparation unload");
                    }
                    // Because this blocks, the next queued preparation starts only after the
                    // release has been answered or has timed out.
                    ReleaseCopyAsync(queuedReleaseKlid).GetAwaiter().GetResult();
                }
            }
            // The task carries the first holder's cancelled token, or no token when Dispose caused
            // the cancellation.
            preparation.Completion.TrySetCanceled(cancelled.CancellationToken);
        }
        catch (Exception ex)
        {
            // Any other failure, including a failed desktop attach, completes the shared task with
            // a Failed result instead of an exception.
            _logger.LogWarning("Preparing keyboard layout {LayoutId} failed ({Error:X8})",
                table.ShortId, ex.HResult);
            if (!_disposed)
            {
                // The request may have left a live copy or a load that no handle owns.
                _ = QueueUnload([], copyHkl);
                if (queuedReleaseKlid is not null)
                {
                    _ = ReleaseCopyAsync(queuedReleaseKlid);
                }
            }
            // Layout is set as well, so the failed result can be released through ReleaseAsync
            // like any other.
            lock (_gate)
            {
                var failed = Failed(table, KeyboardLayoutReason.InstallFailed);
                preparation.Layout = failed;
                preparation.WaitingHolders.Clear();
                preparation.Completion.TrySetResult(failed);
            }
        }
    }

    /// <summary>
    /// Any exception from the supervisor link becomes KeyboardInstallResult.Unavailable instead of
    /// propagating.
    /// </summary>
    private KeyboardInstallResult Install(KeyboardLayoutTable table)
    {
        try
        {
            return _link.InstallKeyboardLayoutAsync(table.ToBytes(), CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("The keyboard layout install request failed ({Error:X8})", ex.HResult);
            return KeyboardInstallResult.Unavailable;
        }
    }

    /// <summary>
    /// Throwing here sends the whole preparation to the general handler, which completes it as
    /// Failed.
    /// </summary>
    private void AttachPreparation()
    {
        if (!_attachPreparation())
        {
            throw new InvalidOperationException(
                "The keyboard preparation thread could not attach to the input desktop.");
        }
    }

    private void ThrowIfCancelled(Preparation preparation)
    {
        using (_gate.EnterScope()) { CheckHolders(preparation); }
    }

    // Locks: gate.
    private void CheckHolders(Preparation preparation)
    {
        // Dispose cancels every preparation. Otherwise, once every holder still waiting has
        // cancelled, the entry is removed so that a later request for the same table queues fresh
        // work, and the first holder's token is reported.
        if (_disposed)
        {
            throw new OperationCanceledException();
        }
        if (preparation.WaitingHolders.All(token => token.IsCancellationRequested))
        {
            preparation.Abandoned = true;
            _prepared.Remove(preparation.Table.Id);
            throw new OperationCanceledException(preparation.WaitingHolders[0]);
        }
    }

    /// <summary>
    /// Holders are checked again at completion, so a request dropped during preparation ends
    /// cancelled rather than with a layout nobody holds. The catch in Prepare then unloads and
    /// releases whatever the request made.
    /// </summary>
    private void Complete(Preparation preparation, PreparedKeyboardLayout layout)
    {
        using (_gate.EnterScope())
        {
            CheckHolders(preparation);
            preparation.Layout = layout;
            preparation.WaitingHolders.Clear();
            preparation.Completion.SetResult(layout);
        }
    }

    /// <summary>
    /// Looks for a stock layout that already produces every key of the table, so no copy is needed;
    /// a match is returned with Result Identical.
    /// </summary>
    private PreparedKeyboardLayout? FindIdentical(
        KeyboardLayoutTable table,
        IReadOnlyList<(string Klid, string LayoutId, string Text, bool IsCopy)> registered)
    {
        // A Stock Windows source must be the same registry layout, never "similar" data.
        if (table.Platform == KeyboardPlatform.Windows)
        {
            // Any stock entry whose KLID equals the table's source id, compared
            // case-insensitively.
            var sourceKlid = registered.FirstOrDefault(item => IsStock(item) && SameKlid(item.Klid, table.SourceId)).Klid;
            return sourceKlid is null ? null : CompareStock(table, sourceKlid, registered);
        }

        // Other inputs can match a Stock layout only when they have no dead keys.
        if (table.HasDeadKeys)
        {
            return null;
        }

        // Otherwise any Stock layout of the same primary language may match.
        foreach (var item in registered)
        {
            if (!IsStock(item) || !TryKlidLanguage(item.Klid, out var language))
            {
                continue;
            }
            // The KLID's language must map to a locale whose primary subtag matches the table's;
            // for example, de-CH and de-DE both give de.
            var locale = WindowsKeyboardWin32.LocaleName(language);
            if (locale is null || !Primary(locale).Equals(Primary(table.Language), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // The first stock layout in registry order that fully covers the table wins.
            if (CompareStock(table, item.Klid, registered) is { } identical)
            {
                return identical;
            }
        }
        return null;
    }

    /// <summary>
    /// Reads a stock layout's key table and accepts it when it covers the client table. For a
    /// Windows source, the stock layout also must not add dead keys that the client table lacks.
    /// The handle reuses a loaded non-Galnevia HKL with that KLID, or else loads the KLID.
    /// </summary>
    private PreparedKeyboardLayout? CompareStock(
        KeyboardLayoutTable table,
        string klid,
        IReadOnlyList<(string Klid, string LayoutId, string Text, bool IsCopy)> registered)
    {
        var dump = _reader.Read(klid);
        if (dump is null)
        {
            return null;
        }
        KeyboardLayoutTable stock;
        try
        {
            stock = dump.ToTable();
        }
        catch (ArgumentException)
        {
            // A dump that cannot be turned into a table counts as no match.
            return null;
        }
        if (!table.IsCoveredBy(stock) ||
            table.Platform == KeyboardPlatform.Windows &&
            stock.Keys.Any(key => HasDeadOutput(key) && !table.TryGet(key.Usage, out _)))
        {
            return null;
        }
        var loaded = _win32.Loaded().FirstOrDefault(hkl => hkl != 0 &&
            !GalneviaKeyboardIds.IsGalneviaHkl(hkl, out _) &&
            SameKlid(LoadedKlid(hkl, registered), klid));
        var handle = GetStockLayout(klid, loaded);
        if (handle is null)
        {
            return null;
        }
        return new PreparedKeyboardLayout(table.Id, KeyboardLayoutResult.Identical,
            KeyboardLayoutReason.None, dump.Name, handle);
    }

    // Whether any shift state of the key produces a dead key.
    private static bool HasDeadOutput(KeyboardLayoutKey key) =>
        key.Base == DeadOutput ||
        key.Shift == DeadOutput ||
        key.Caps == DeadOutput ||
        key.ShiftCaps == DeadOutput;

    /// <summary>
    /// Returns the primary subtag of a language tag: "en-US" gives "en", and "en" stays "en".
    /// </summary>
    private static ReadOnlySpan<char> Primary(string language)
    {
        var separator = language.IndexOf('-');
        return separator < 0 ? language.AsSpan() : language.AsSpan(0, separator);
    }

    /// <summary>
    /// An Hkl of 0 marks a candidate that is registered but not yet loaded; GetStockLayout loads
    /// it.
    /// </summary>
    private readonly record struct LayoutCandidate(string Klid, nint Hkl);

    /// <summary>
    /// Prefers a loaded stock layout of the exact language, then the first loaded one with the same
    /// primary language, then the locale's default KLID, then the lowest registered stock KLID of
    /// the language.
    /// </summary>
    private LayoutCandidate? SimilarCandidate(
        ushort language,
        IReadOnlyList<(string Klid, string LayoutId, string Text, bool IsCopy)> registered)
    {
        LayoutCandidate? equivalentPrimary = null;
        foreach (var hkl in _win32.Loaded())
        {
            // The low word of an HKL is its LANGID, and the mask keeps the primary language bits;
            // for example, 0x0807 matches a request for 0x0407 because both give 0x007.
            var loadedLanguage = (ushort)hkl;
            if (hkl == 0 || GalneviaKeyboardIds.IsGalneviaHkl(hkl, out _) || (loadedLanguage & 0x3ff) != (language & 0x3ff))
            {
                continue;
            }
            // Loaded HKLs whose KLID cannot be resolved, or resolves to one of our copies, are
            // skipped.
            if (LoadedKlid(hkl, registered) is not { } loadedKlid || GalneviaKeyboardIds.TryParseKlid(loadedKlid, out _, out _))
            {
                continue;
            }
            var candidate = new LayoutCandidate(loadedKlid, hkl);
            if (loadedLanguage == language)
            {
                return candidate;
            }
            equivalentPrimary ??= candidate;
        }
        if (equivalentPrimary is { } primary)
        {
            return primary;
        }
        // Windows can fall back even when its list no longer contains the locale default.
        var defaultKlid = $"0000{language:X4}";
        if (registered.Any(item => IsStock(item) && SameKlid(item.Klid, defaultKlid)))
        {
            return new LayoutCandidate(defaultKlid, 0);
        }
        // The ordinal minimum of the stock KLIDs with exactly this language, so "00010407" comes
        // before "00020407".
        var firstKlid = registered
            .Where(item => IsStock(item) && TryKlidLanguage(item.Klid, out var itemLanguage) && itemLanguage == language)
            .Select(item => item.Klid)
            .Min(StringComparer.Ordinal);
        return firstKlid is null ? null : new LayoutCandidate(firstKlid, 0);
    }

    /// <summary>
    /// Returns an already loaded HKL as it is. Otherwise it loads the KLID and rejects a failed
    /// load or an HKL in our range. A load that was not present before is tracked so that it is
    /// unloaded later.
    /// </summary>
    private WindowsKeyboardHandle? GetStockLayout(string klid, nint loaded)
    {
        if (loaded != 0)
        {
            return new WindowsKeyboardHandle(loaded, klid, IsCopy: false);
        }

        var before = _win32.Loaded();
        var hkl = _win32.Load(klid, out var error);
        if (hkl == 0 || GalneviaKeyboardIds.IsGalneviaHkl(hkl, out _))
        {
            _logger.LogWarning("Stock keyboard layout {Klid} could not load ({Error})", klid, error);
            return null;
        }
        var wasNew = !before.Contains(hkl);
        if (wasNew)
        {
            TrackStock(hkl);
        }
        return new WindowsKeyboardHandle(hkl, klid, IsCopy: false, wasNew);
    }

    /// <summary>
    /// Maps a loaded HKL back to its KLID. The real Win32 wrapper asks the system directly, and an
    /// HKL it cannot resolve gives null; other implementations decode the HKL value below.
    /// </summary>
    private string? LoadedKlid(
        nint hkl,
        IReadOnlyList<(string Klid, string LayoutId, string Text, bool IsCopy)> registered)
    {
        if (_win32 is WindowsKeyboardWin32)
        {
            try
            {
                return WindowsLayoutReader.GetKlid(hkl);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        var value = unchecked((uint)hkl);
        var high = value >> 16;
        // A high word starting with E gives the whole value as the KLID, for example 0xE0010411
        // gives "E0010411".
        if ((high & 0xF000) == 0xE000)
        {
            return $"{value:X8}";
        }
        // A high word without an F prefix is the language, so 0x04090409 gives "00000409".
        if ((high & 0xF000) != 0xF000)
        {
            return $"0000{high:X4}";
        }
        // An F prefix carries a layout id in its low 12 bits, which is looked up in the registry;
        // for example, 0xF0020409 finds the entry with layout id "0002".
        return registered
            .FirstOrDefault(item => TryLayoutId(item.LayoutId, out var id) && id == (high & 0xfff))
            .Klid;
    }

    private static bool SameKlid(string? left, string? right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    private static bool IsStock((string Klid, string LayoutId, string Text, bool IsCopy) item) =>
        !item.IsCopy && !GalneviaKeyboardIds.TryParseKlid(item.Klid, out _, out _);

    /// <summary>
    /// A KLID must be eight hex digits with the LANGID in its low word; for example, "00010409"
    /// gives 0x0409. A zero language is rejected.
    /// </summary>
    private static bool TryKlidLanguage(string klid, out ushort language)
    {
        language = 0;
        return klid.Length == 8 && uint.TryParse(klid, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value) &&
            (language = unchecked((ushort)value)) != 0;
    }

    private static bool TryLayoutId(string value, out ushort id) =>
        ushort.TryParse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out id);

    /// <summary>
    /// Whether a registry entry that is not a copy carries this layout id.
    /// </summary>
    private static bool ClaimsLayoutId(
        (string Klid, string LayoutId, string Text, bool IsCopy) item,
        ushort id) =>
        !item.IsCopy && TryLayoutId(item.LayoutId, out var itemId) && itemId == id;

    private static PreparedKeyboardLayout Failed(KeyboardLayoutTable table, KeyboardLayoutReason reason) =>
        new(table.Id, KeyboardLayoutResult.Failed, reason, string.Empty, null);

    /// <summary>
    /// Maps the supervisor's install error to a reason; any error not listed becomes
    /// InstallFailed.
    /// </summary>
    private static KeyboardLayoutReason InstallReason(string error) => error switch
    {
        "no-free-slot" or "no-free-id" => KeyboardLayoutReason.TooManyLayouts,
        "busy" => KeyboardLayoutReason.Busy,
        "unsupported" => KeyboardLayoutReason.Unsupported,
        "unavailable" => KeyboardLayoutReason.ServiceUnavailable,
        "unknown-language" => KeyboardLayoutReason.UnknownLanguage,
        _ => KeyboardLayoutReason.InstallFailed,
    };

    /// <summary>
    /// Classifies the error code, with the listed values counted as code-integrity refusals. Once
    /// per instance it also logs the host's code integrity state; if reading that state fails, both
    /// values are logged as unavailable.
    /// </summary>
    private void LogLoadRefusal(string klid, int error)
    {
        var kind = error is 577 or 1260 or >= 4550 and <= 4599 ? "code-integrity" : "load";
        _logger.LogWarning("Keyboard layout {Klid}: {Kind} {Error}", klid, kind, error);
        if (_loggedCodeIntegrity)
        {
            return;
        }
        _loggedCodeIntegrity = true;
        (int? PolicyState, uint? RawOptions) integrity = default;
        try
        {
            integrity = _readCodeIntegrity();
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Reading keyboard code integrity state failed ({Error:X8})", ex.HResult);
        }
        _logger.LogInformation(
            "Keyboard code integrity: VerifiedAndReputablePolicyState {PolicyState}, CodeIntegrityOptions {Options}",
            integrity.PolicyState?.ToString(CultureInfo.InvariantCulture) ?? "unavailable",
            integrity.RawOptions is { } value ? $"0x{value:X8}" : "unavailable");
    }

    /// <summary>
    /// Accepts only a non-failed layout that is still the held result for its table, so a released
    /// or replaced layout is refused. The return value tells whether the switch was posted to the
    /// injector.
    /// </summary>
    public bool Activate(PreparedKeyboardLayout layout)
    {
        using (_gate.EnterScope())
        {
            if (_disposed || layout.Result == KeyboardLayoutResult.Failed ||
                layout.Handle is not WindowsKeyboardHandle prepared ||
                !_prepared.TryGetValue(layout.TableId, out var held) || !ReferenceEquals(held.Layout, layout))
            {
                return false;
            }
            return _injector.Post(() => ActivateOnInjector(layout, prepared));
        }
    }

    /// <summary>
    /// _active is set before switching, so OnSwitchOutcome has a layout to report for any outcome
    /// that follows. An exception from the switch is reported as Failed with ActivationFailed.
    /// </summary>
    private void ActivateOnInjector(PreparedKeyboardLayout layout, WindowsKeyboardHandle handle)
    {
        _active = layout;
        try
        {
            _switch.Activate(handle.Hkl, handle.FallbackKlid, handle.Klid);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Activating keyboard layout {Klid} failed ({Error:X8})", handle.Klid, ex.HResult);
            StateChanged?.Invoke(layout, KeyboardLayoutResult.Failed, KeyboardLayoutReason.ActivateFailed);
        }
    }

    /// <summary>
    /// Turns a switch outcome into a StateChanged event for the active layout; outcomes that arrive
    /// with no active layout are dropped.
    /// </summary>
    private void OnSwitchOutcome(KeyboardSwitchOutcome outcome)
    {
        var layout = _active;
        if (layout is null)
        {
            return;
        }
        // Active keeps the prepared result, so an activated copy stays Copy and a similar
        // layout stays Similar.
        var (result, reason) = outcome switch
        {
            KeyboardSwitchOutcome.Active => (layout.Result, KeyboardLayoutReason.None),
            KeyboardSwitchOutcome.FallbackActive => (KeyboardLayoutResult.Similar, KeyboardLayoutReason.ActivateFailed),
            KeyboardSwitchOutcome.TargetGoneStockFallback => (KeyboardLayoutResult.Similar, KeyboardLayoutReason.ActivateFailed),
            KeyboardSwitchOutcome.AllFallbacksFailed => (KeyboardLayoutResult.Failed, KeyboardLayoutReason.ActivateFailed),
            KeyboardSwitchOutcome.ActivationReverted => (KeyboardLayoutResult.Failed, KeyboardLayoutReason.ActivateFailed),
            _ => throw new ArgumentOutOfRangeException(nameof(outcome)),
        };
        // Fallback outcomes rename the host layout. The handle's fallback KLID is used when the
        // switch fell back to it; when every fallback failed or the activation was reverted, the
        // KLID of the layout the switch ended on is used instead.
        var stockFallback = outcome is KeyboardSwitchOutcome.AllFallbacksFailed or KeyboardSwitchOutcome.ActivationReverted;
        var fallbackKlid = outcome is KeyboardSwitchOutcome.FallbackActive or KeyboardSwitchOutcome.TargetGoneStockFallback
            ? (layout.Handle as WindowsKeyboardHandle)?.FallbackKlid : null;
        if (stockFallback || fallbackKlid is not null)
        {
            string hostName;
            try
            {
                if (stockFallback)
                {
                    fallbackKlid = _reader.KlidOf(_switch.OutcomeLayout);
                }
                hostName = fallbackKlid is null ? string.Empty : _reader.DisplayName(fallbackKlid) ?? string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Reading keyboard layout {Klid} display name failed ({Error:X8})", fallbackKlid, ex.HResult);
                hostName = string.Empty;
            }
            // A copy carrying the new name is reported; _active itself keeps its old name.
            layout = layout with { HostLayoutName = hostName };
        }
        StateChanged?.Invoke(layout, result, reason);
    }

    /// <summary>
    /// Posted only while not disposed; exit cleanup restores by itself.
    /// </summary>
    public void Restore()
    {
        using (_gate.EnterScope()) { if (!_disposed) { QueueOnInjector("restore", RestoreActive); } }
    }

    /// <summary>
    /// Once _active is cleared, outcomes the switch raises are not reported until the next
    /// activation.
    /// </summary>
    private void RestoreActive()
    {
        _active = null;
        _switch.Restore();
    }

    /// <summary>
    /// Each layout gives up one holder, and a table is dropped only when its last holder releases
    /// it and the given layout is still the held one. Dropped layouts are unloaded on the injector
    /// thread, and their copies are then released to the supervisor, all within ReleaseLimit.
    /// Failures and timeouts are only logged.
    /// </summary>
    public async Task ReleaseAsync(IReadOnlyCollection<PreparedKeyboardLayout> layouts, CancellationToken cancellationToken)
    {
        try
        {
            var released = new List<PreparedKeyboardLayout>();
            Task unloaded;
            using (_gate.EnterScope())
            {
                if (_disposed)
                {
                    return;
                }
                foreach (var layout in layouts)
                {
                    // Decremented under _gate together with the lookup, matching the increment in
                    // PrepareAsync.
                    if (_prepared.TryGetValue(layout.TableId, out var entry) && ReferenceEquals(entry.Layout, layout) && --entry.Holders == 0)
                    {
                        _prepared.Remove(layout.TableId);
                        released.Add(layout);
                    }
                }
                if (released.Count == 0)
                {
                    return;
                }
                // Queued while _gate is still held and after the entries are removed, so
                // UnloadUnused no longer counts them as used.
                unloaded = QueueUnload(released);
            }
            // Copies are released to the supervisor once they are unloaded.
            await ReleaseCopiesAfterUnloadAsync(unloaded, released).WaitAsync(ReleaseLimit).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Releasing keyboard layouts did not finish ({Error:X8})", ex.HResult);
        }
    }

    /// <summary>
    /// Waits for the unload step to finish before asking for any release, then releases all copies
    /// at once.
    /// </summary>
    private async Task ReleaseCopiesAfterUnloadAsync(
        Task unloaded,
        IReadOnlyList<PreparedKeyboardLayout> released)
    {
        await unloaded.ConfigureAwait(false);
        await Task.WhenAll(released.OfType<PreparedKeyboardLayout>()
            .Select(layout => layout.Handle)
            .OfType<WindowsKeyboardHandle>()
            .Where(handle => handle.IsCopy)
            .Select(handle => ReleaseCopyAsync(handle.Klid))).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns at once after Dispose. Otherwise it waits up to ReleaseAnswerLimit for the
    /// supervisor; a false answer, an exception or a timeout is only logged.
    /// </summary>
    private async Task ReleaseCopyAsync(string klid)
    {
        if (_disposed)
        {
            return;
        }
        try
        {
            if (await _link.ReleaseKeyboardLayoutAsync(klid, CancellationToken.None).WaitAsync(ReleaseAnswerLimit).ConfigureAwait(false))
            {
                _logger.LogDebug("Released keyboard layout copy {Klid}", klid);
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Releasing keyboard layout copy {Klid} failed ({Error:X8})",
                klid, ex.HResult);
            return;
        }
        _logger.LogWarning("The supervisor did not confirm release of keyboard layout copy {Klid}", klid);
    }

    /// <summary>
    /// Posts UnloadUnused for the released layouts and an optional abandoned copy. The task
    /// completes even when the step fails or cannot be posted.
    /// </summary>
    private Task QueueUnload(
        IReadOnlyCollection<PreparedKeyboardLayout> released,
        nint abandonedCopy = 0)
    {
        return QueueOnInjector("unload", () => UnloadUnused(released, abandonedCopy));
    }

    /// <summary>
    /// Unloads released copies, the abandoned copy and those loads of the switch that no held
    /// layout uses as its HKL or fallback KLID. The active layout is restored first if it is among
    /// those released.
    /// </summary>
    private void UnloadUnused(IReadOnlyCollection<PreparedKeyboardLayout> released, nint abandonedCopy)
    {
        lock (_loadsGate)
        {
            // Stock loads tracked during preparation join LoadedByUs first, so they are considered
            // here.
            AdoptStockLoads();
            if (_active is { } active && released.Any(layout => ReferenceEquals(layout, active)))
            {
                RestoreActive();
            }
            WindowsKeyboardHandle[] prepared;
            using (_gate.EnterScope())
            {
                // Snapshot of the handles still held, taken under _gate, which may be entered
                // inside _loadsGate.
                prepared = _prepared.Values.Select(entry => entry.Layout?.Handle).OfType<WindowsKeyboardHandle>().ToArray();
            }
            var used = prepared.Select(handle => handle.Hkl).ToHashSet();
            // Fallback KLIDs are compared case-insensitively, as SameKlid does.
            var teardown = prepared.Select(handle => handle.FallbackKlid).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
            var unused = released.OfType<PreparedKeyboardLayout>()
                .Select(layout => layout.Handle)
                .OfType<WindowsKeyboardHandle>()
                .Where(handle => handle.IsCopy)
                .Select(handle => handle.Hkl)
                .Append(abandonedCopy)
                .Where(hkl => hkl != 0 && !used.Contains(hkl))
                .ToHashSet();
            // The registry is read only when a KLID lookup is needed; with no fallback KLIDs or no
            // loads of ours, the loop below never needs one.
            var registered = teardown.Count == 0 || _switch.LoadedByUs.Count == 0
                ? Array.Empty<(string Klid, string LayoutId, string Text, bool IsCopy)>()
                : _reader.Registered();
            // Our loads go too, unless a prepared layout uses them or falls back to them.
            foreach (var hkl in _switch.LoadedByUs)
            {
                if (used.Contains(hkl))
                {
                    continue;
                }
                // A load whose KLID cannot be resolved compares as empty and is never kept for a
                // fallback.
                if (teardown.Count != 0 && teardown.Contains(LoadedKlid(hkl, registered) ?? string.Empty))
                {
                    continue;
                }
                unused.Add(hkl);
            }
            _switch.Unload(unused);
            // Forget loads that are gone.
            var loaded = _win32.Loaded();
            // Both sets are trimmed to what is still loaded, so an HKL that failed to unload is
            // tried again next time and vanished HKLs are dropped.
            _copyLoads.IntersectWith(loaded);
            _switch.LoadedByUs.IntersectWith(loaded);
            // With nothing of ours left loaded, the restore file is no longer needed.
            if (_switch.LoadedByUs.Count == 0 &&
                !loaded.Any(hkl => GalneviaKeyboardIds.IsGalneviaHkl(hkl, out _)))
            {
                KeyboardRestoreFile.Delete(_dataDirectory);
            }
        }
    }

    // Records the new stock load so that it is unloaded later.
    private void TrackStock(nint hkl)
    {
        // Called with _loadsGate held during preparation. The merge into the switch's set is
        // posted to the injector thread, where every other LoadedByUs change in this class also
        // runs.
        _newStockLoads.Add(hkl);
        _ = QueueOnInjector("track stock load", () =>
        {
            lock (_loadsGate) { AdoptStockLoads(); }
        });
    }

    // Locks: loads.
    private void AdoptStockLoads()
    {
        _switch.LoadedByUs.UnionWith(_newStockLoads);
        _newStockLoads.Clear();
    }

    /// <summary>
    /// Runs on the switch's first activation and records the session and the HKL to return to,
    /// which CleanupAtStart reads in a later run; a failed write is only logged.
    /// </summary>
    private void SaveRestoreTarget(nint hkl)
    {
        try
        {
            KeyboardRestoreFile.Write(_dataDirectory, _sessionId, hkl);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Writing the keyboard restore file failed ({Error:X8})", ex.HResult);
        }
    }

    // Undoes what a previous run in this session left behind.
    private void CleanupAtStart()
    {
        lock (_loadsGate)
        {
            nint? target = null;
            try
            {
                // A restore file from another session is ignored but is still deleted below.
                if (KeyboardRestoreFile.Read(_dataDirectory) is (var session, var previous) && session == _sessionId)
                {
                    target = previous;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Reading the keyboard restore file failed ({Error:X8})", ex.HResult);
            }
            var registered = _reader.Registered();
            // The predicate tells the switch whether a layout id is still claimed by a registered
            // entry that is not a copy.
            _switch.CleanupAtStart(target, id => registered.Any(item => ClaimsLayoutId(item, id)));
            KeyboardRestoreFile.Delete(_dataDirectory);
        }
    }

    /// <summary>
    /// Marks the instance disposed under _gate, which cancels pending and future requests, stops
    /// the preparation queue and posts exit cleanup. The wait happens after leaving _gate and is
    /// bounded by ExitLimit.
    /// </summary>
    public void Dispose()
    {
        Task cleanup;
        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _prepared.Clear();
            _queue.CompleteAdding();
            cleanup = QueueOnInjector("exit cleanup", () =>
            {
                // Unload every layout this process loaded.
                using (_loadsGate.EnterScope())
                {
                    AdoptStockLoads();
                    RestoreActive();
                    // Unlike UnloadUnused, this ignores holders and fallbacks and unloads every
                    // copy and load of ours.
                    _switch.Unload([.. _copyLoads, .. _switch.LoadedByUs]);
                    KeyboardRestoreFile.Delete(_dataDirectory);
                }
            });
        }
        WaitForInjector(cleanup, ExitLimit, "exit cleanup");
    }

    /// <summary>
    /// Wraps the work so its exceptions are logged and its task always completes, even when the
    /// injector refuses the post. Continuations run asynchronously, so they do not run inline on
    /// the injector thread.
    /// </summary>
    private Task QueueOnInjector(string step, Action work)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_injector.Post(() =>
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Keyboard layout {Step} failed ({Error:X8})", step, ex.HResult);
            }
            finally
            {
                done.SetResult();
            }
        }))
        {
            _logger.LogWarning("Keyboard layout {Step} could not be queued", step);
            done.SetResult();
        }
        return done.Task;
    }

    // Teardown continues once the time limit has passed.
    private void WaitForInjector(Task work, TimeSpan time, string step)
    {
        // A blocking wait; after a timeout the work stays queued and may still run later.
        if (!work.Wait(time))
        {
            _logger.LogWarning("Keyboard layout {Step} timed out", step);
        }
    }

    /// <summary>
    /// Holds the state shared by all requests for one table id, guarded by _gate. Holders counts
    /// every request until it is released, while WaitingHolders keeps only the tokens of requests
    /// made before the result, and those tokens decide cancellation. Once Layout is set, new
    /// holders simply receive the finished task.
    /// </summary>
    private sealed class Preparation(KeyboardLayoutTable table)
    {
        public KeyboardLayoutTable Table { get; } = table;
        public TaskCompletionSource<PreparedKeyboardLayout> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public List<CancellationToken> WaitingHolders { get; } = [];
        public bool Abandoned { get; set; }
        // Counts every request that shares this preparation.
        public int Holders { get; set; }
        public PreparedKeyboardLayout? Layout { get; set; }
        public void AddHolder(CancellationToken token)
        {
            Holders++;
            if (Layout is null)
            {
                WaitingHolders.Add(token);
            }
        }
    }
}
