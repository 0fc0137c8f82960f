/*
 * Serializes keyboard layout install and release requests onto one background thread that starts
 * on first use. That thread builds 64-bit and WOW64 layout binaries from templates, writes them
 * through the layout store, registers a key and counts holders per KLID. Submit queues work under
 * _gate and replies at once with a failure when the queue is full or the object is disposed.
 * Otherwise the worker sends the reply after running the work. Cleanup takes priority over queued
 * work: it clears the queue, drops all holder counts and removes every owned registration and
 * file. CleanupNow runs the same cleanup on the caller's thread, but only while no worker has ever
 * been started.
 */
using System.Collections.Concurrent;
using Galnevia.Host.Platform.Input;
using Galnevia.Host.Service.Supervision;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Service.Keyboard;

// All keyboard writes happen on one worker thread started here. At most 16
// registrations and eight new or changed copies in a minute are accepted.
public sealed class KeyboardSlots : IAsyncDisposable
{
    /// <summary>
    /// Compared against the number of owned keys in the store, and only when no reusable number was
    /// found, so reusing an existing registration never hits this cap.
    /// </summary>
    public const int MaxRegistered = 16;
    /// <summary>
    /// WritesLimited checks this against the timestamps recorded for each new registration and each
    /// repair write.
    /// </summary>
    public const int MaxWritesPerMinute = 8;
    // Work received after the limit gets a failure before any file is written.
    public const int MaxWaiting = 8;
    /// <summary>
    /// Bounds both CleanupAsync's wait for the worker to begin cleanup and DisposeAsync's wait for
    /// the worker to exit.
    /// </summary>
    public static readonly TimeSpan InProgressWait = TimeSpan.FromSeconds(5);
    static readonly TimeSpan WriteWindow = TimeSpan.FromMinutes(1);

    readonly IKeyboardLayoutStore _store;
    /// <summary>
    /// The templates are loaded on the first install rather than in the constructor. Lazy caches a
    /// thrown exception, so after one failed load every later install rethrows it and answers
    /// "unsupported" without calling the delegate again.
    /// </summary>
    readonly Lazy<(KbdTemplate X64, KbdTemplate Wow64)> _templates;
    readonly TimeProvider _clock;
    readonly ILogger _logger;
    /// <summary>
    /// In-memory session count per KLID, compared case-insensitively. It is not locked because only
    /// the worker thread touches it, or CleanupNow when no worker exists.
    /// </summary>
    readonly Dictionary<string, int> _holders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Timestamps from _clock of recent write events, oldest first, pruned by WritesLimited.
    /// </summary>
    readonly Queue<long> _writes = new();
    /// <summary>
    /// Guards _waiting, _cleanup, _worker and _disposed, and is the monitor the worker waits on.
    /// </summary>
    readonly object _gate = new();
    readonly Queue<Action> _waiting = new();
    /// <summary>
    /// Completed when the worker loop exits; continuations run asynchronously, so DisposeAsync's
    /// continuation does not run on the worker thread.
    /// </summary>
    readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The pending or running cleanup, shared by every CleanupAsync caller until the worker
    /// finishes it and sets this back to null.
    /// </summary>
    CleanupWork? _cleanup;
    Thread? _worker;
    bool _disposed;

    public KeyboardSlots(IKeyboardLayoutStore store, Func<KbdArch, KbdTemplate> templates,
        TimeProvider clock, ILogger logger)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        ArgumentNullException.ThrowIfNull(templates);
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _templates = new Lazy<(KbdTemplate, KbdTemplate)>(() =>
        {
            try
            {
                var x64 = templates(KbdArch.X64);
                var wow64 = templates(KbdArch.Wow64);
                // A template built for the wrong architecture is turned into a
                // KbdTemplateException, so Install maps it to "unsupported" like a missing
                // template.
                if (x64.Arch != KbdArch.X64 || wow64.Arch != KbdArch.Wow64)
                    throw new KbdTemplateException("The keyboard templates have the wrong architectures.");
                return (x64, wow64);
            }
            catch (KbdTemplateException ex)
            {
                // Because Lazy caches the exception, this is logged only on the first failed
                // evaluation.
                _logger.LogError("Keyboard: templates unavailable ({Error})", ex.Message);
                throw;
            }
        });
    }

    public static KeyboardSlots ForThisMachine(ILogger logger) =>
        new(new WindowsKeyboardLayoutStore(logger), KbdTemplate.Load, TimeProvider.System, logger);

    /// <summary>
    /// Warnings go to the given callback through UninstallLogger. Only CleanupNow can be used on
    /// the result, and only as long as nothing starts its worker.
    /// </summary>
    internal static KeyboardSlots ForUninstall(Action<string> warning)
    {
        var logger = new UninstallLogger(warning);
        return new KeyboardSlots(new WindowsKeyboardLayoutStore(logger, notify: true),
            KbdTemplate.Load, TimeProvider.System, logger);
    }

    /// <summary>
    /// Returns without waiting for the install. The reply is called either here, for a refusal, or
    /// later on the worker thread.
    /// </summary>
    public void Submit(ControlPipeEvent.KeyboardInstall request, Action<string> reply)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(reply);
        if (!TryQueue(() => AnswerInstall(request, reply)))
        {
            // The error text comes from the store's state, not from why TryQueue refused: a full
            // queue or a disposed object both report "busy" while the store is supported.
            var unsupported = _store.Unsupported is null ? "busy" : "unsupported";
            _logger.LogInformation("Keyboard: install -> {Error}", unsupported);
            Reply(reply, ControlProtocol.FormatKeyboardInstalled(request.Request, null, unsupported));
        }
    }

    public void Submit(ControlPipeEvent.KeyboardRelease request, Action<string> reply)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(reply);
        if (!TryQueue(() => AnswerRelease(request, reply)))
        {
            _logger.LogInformation("Keyboard: release -> {Error}",
                _store.Unsupported is null ? "busy" : "unsupported");
            Reply(reply, ControlProtocol.FormatKeyboardReleased(request.Request, "unsupported"));
        }
    }

    /// <summary>
    /// Refuses when disposed or when MaxWaiting actions are already queued. An action the worker
    /// has dequeued no longer counts, so with 8 waiting the ninth call fails.
    /// </summary>
    bool TryQueue(Action work)
    {
        lock (_gate)
        {
            if (_disposed || _waiting.Count >= MaxWaiting) return false;
            _waiting.Enqueue(work);
            WakeWorker();
            return true;
        }
    }

    // It awaits only the request already on the worker or the cleanup already in progress.
    // Queued work is dropped before its start. If the awaited work is hung, cleanup reports
    // one failure after InProgressWait.
    public Task<KeyboardCleanupReport> CleanupAsync()
    {
        lock (_gate)
        {
            // After disposal, returns one failure without touching the store.
            if (_disposed) return Task.FromResult(new KeyboardCleanupReport(0, 0, 0, 1));
            _waiting.Clear();
            // Concurrent callers share one CleanupWork. A call that arrives while a cleanup is
            // running joins it instead of starting a second one.
            var cleanup = _cleanup ?? (_cleanup = new());
            // This starts the worker if none exists, so any call here makes CleanupNow refuse from
            // then on.
            WakeWorker();
            return WaitForCleanupAsync(cleanup);
        }
    }

    async Task<KeyboardCleanupReport> WaitForCleanupAsync(CleanupWork cleanup)
    {
        // The timeout covers only the wait for Started. Once the worker begins cleanup, Completed
        // is awaited without limit. On timeout the cleanup stays queued and still runs later.
        try { await cleanup.Started.Task.WaitAsync(InProgressWait, _clock).ConfigureAwait(false); }
        catch (TimeoutException)
        {
            _logger.LogWarning("Keyboard: cleanup is waiting for an in-progress request after {Seconds} s",
                InProgressWait.TotalSeconds);
            return new KeyboardCleanupReport(0, 0, 0, 1);
        }
        return await cleanup.Completed.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Runs CleanStore on the caller's thread while holding _gate. _worker is never reset, so any
    /// earlier Submit or CleanupAsync call rules this out permanently.
    /// </summary>
    public KeyboardCleanupReport CleanupNow()
    {
        lock (_gate)
        {
            if (_worker is not null || _disposed)
            {
                _logger.LogWarning("Keyboard: synchronous cleanup requires a separate store with no worker");
                return new KeyboardCleanupReport(0, 0, 0, 1);
            }
            return CleanStore();
        }
    }

    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            _disposed = true;
            _waiting.Clear();
            // With no worker, _exited would never complete, so there is nothing to await.
            if (_worker is null) return;
            Monitor.Pulse(_gate);
        }
        // On timeout this returns while the worker may still be running its current action or a
        // pending cleanup.
        try { await _exited.Task.WaitAsync(InProgressWait, _clock).ConfigureAwait(false); }
        catch (TimeoutException)
        {
            _logger.LogWarning("Keyboard: the worker is still finishing a request or cleanup");
        }
    }

    // The worker wakes for work or cleanup. Cleanup is taken first.
    void WakeWorker()
    {
        // Always called with _gate held, as Monitor.Pulse requires. The thread is a background
        // thread, so it does not keep the process alive.
        if (_worker is null)
        {
            _worker = new Thread(Work) { IsBackground = true, Name = "keyboard-slots" };
            _worker.Start();
        }
        Monitor.Pulse(_gate);
    }

    void Work()
    {
        while (true)
        {
            CleanupWork? cleanup;
            Action? work = null;
            lock (_gate)
            {
                while (_cleanup is null && _waiting.Count == 0 && !_disposed) Monitor.Wait(_gate);
                cleanup = _cleanup;
                // After the wait, an empty queue with no cleanup can only mean disposal, so the
                // loop ends. A cleanup still pending at disposal runs first.
                if (cleanup is null && !_waiting.TryDequeue(out work)) break;
            }
            // Work runs outside the lock, so Submit and CleanupAsync callers are not blocked by
            // store I/O.
            if (cleanup is null) { work!(); continue; }

            // Tells CleanupAsync waiters that the InProgressWait timeout no longer applies.
            cleanup.Started.SetResult();
            var report = CleanStore();
            lock (_gate)
            {
                // Cleared together with setting the result under the lock, so a later CleanupAsync
                // call starts a new cleanup instead of joining a finished one.
                _cleanup = null;
                cleanup.Completed.SetResult(report);
            }
        }
        _exited.SetResult();
    }

    void AnswerInstall(ControlPipeEvent.KeyboardInstall request, Action<string> reply)
    {
        var started = _clock.GetTimestamp();
        KeyboardLayoutTable? table = null;
        InstallResult result;
        // Expected failures come back as error codes. Anything thrown, for example by the store
        // reads or AddToBootMap, becomes "register-failed".
        try { result = Install(request.Table, out table); }
        catch (Exception ex)
        {
            LogFailure("read or reserve a keyboard registration", null, ex);
            result = new(null, "register-failed", null);
        }
        _logger.LogInformation("Keyboard: install {Table} {Language} -> {Result} ({Change}, {Elapsed:0} ms)",
            table?.ShortId ?? "-", table?.Language ?? "-", result.Error ?? result.Klid,
            result.Change ?? "refused",
            _clock.GetElapsedTime(started).TotalMilliseconds);
        Reply(reply, ControlProtocol.FormatKeyboardInstalled(request.Request, result.Klid, result.Error));
    }

    /// <summary>
    /// Checks support, table, language and templates before any store access, then either reuses a
    /// registration or takes a free number. Example: a first install of a table finds no reusable
    /// number, passes the rate and slot checks, takes the lowest free number, adds it to the boot
    /// map and calls Register.
    /// </summary>
    InstallResult Install(byte[] bytes, out KeyboardLayoutTable? table)
    {
        table = null;
        if (_store.Unsupported is not null) return new(null, "unsupported", null);
        if (!KeyboardLayoutTable.TryParse(bytes, out table, out _)) return new(null, "invalid-table", null);
        if (!KeyboardLanguage.TryGetLangId(table.Language, out var langId))
            return new(null, "unknown-language", null);

        (KbdTemplate X64, KbdTemplate Wow64) templates;
        try { templates = _templates.Value; }
        catch (KbdTemplateException) { return new(null, "unsupported", null); }
        // Pairs the table id with the x64 template hash, so a changed template never matches the
        // boot map and forces a new number instead of reuse.
        var pair = table.Id + ":" + templates.X64.Sha256;

        var keys = _store.ReadKeys();
        var currentBootMap = _store.ReadBootMap();
        // A repeat finds the number in the current boot map and uses its registration
        // even after a file has been removed.
        var number = FindReusableNumber(keys, currentBootMap, table.ShortId, pair, langId);
        // Only new registrations are checked against the write rate and slot cap here; a reuse
        // that must rewrite files is rate-checked in Reuse.
        if (number is null)
        {
            if (WritesLimited()) return new(null, "busy", null);
            if (keys.Count(key => OwnedNumber(key) is not null) >= MaxRegistered)
                return new(null, "no-free-slot", null);
        }
        var free = number ?? FindFreeNumber(currentBootMap, keys);
        if (free is not { } id) return new(null, "no-free-id", null);

        var klid = GalneviaKeyboardIds.Klid(id, langId);
        var file = GalneviaKeyboardIds.FileName(id);
        byte[] x64, wow64;
        try
        {
            var numpad = KeyboardLanguage.NumpadDecimal(langId);
            x64 = KbdDllBuilder.Build(templates.X64, table, numpad);
            wow64 = KbdDllBuilder.Build(templates.Wow64, table, numpad);
        }
        catch (Exception ex) when (ex is KbdTemplateException or ArgumentException)
        {
            LogFailure("build a keyboard copy", klid, ex);
            return new(null, "build-failed", null);
        }

        if (number is not null) return Reuse(klid, file, keys, x64, wow64);

        // The number goes into the boot map before any file is written. Register's failure paths
        // do not remove it, so FindFreeNumber skips that number afterwards.
        _store.AddToBootMap(id, pair);
        return Register(klid, id, file, table, x64, wow64);
    }

    /// <summary>
    /// Compares the stored files with the freshly built bytes and rewrites only the architecture
    /// that differs or is missing. It refuses to write when another registration references the
    /// file.
    /// </summary>
    InstallResult Reuse(string klid, string file,
        IReadOnlyList<KeyboardLayoutKey> keys, byte[] x64, byte[] wow64)
    {
        var wrote = false;
        try
        {
            var needs = (x64: !Matches(KbdArch.X64, file, x64),
                         wow64: !Matches(KbdArch.Wow64, file, wow64));
            if (needs.x64 || needs.wow64)
            {
                // A missing or changed file is a real write event.
                if (WritesLimited()) return new(null, "busy", null);
                if (IsReferenced(keys, file, klid)) return new(null, "write-failed", null);
                // Recorded before writing, so a write that throws still counts against the rate
                // limit.
                _writes.Enqueue(_clock.GetTimestamp());
                if (needs.x64) _store.WriteFile(KbdArch.X64, file, x64);
                if (needs.wow64) _store.WriteFile(KbdArch.Wow64, file, wow64);
                wrote = true;
            }
        }
        catch (Exception ex)
        {
            LogFailure("repair keyboard files", klid, ex);
            return new(null, "write-failed", null);
        }
        // Example: a count of 1 becomes 2. After CleanStore has cleared the counts,
        // GetValueOrDefault gives 0, so the count becomes 1.
        _holders[klid] = _holders.GetValueOrDefault(klid) + 1;
        return new(klid, null, wrote ? "repaired" : "reused");
    }

    InstallResult Register(string klid, int number, string file,
        KeyboardLayoutTable table, byte[] x64, byte[] wow64)
    {
        var wrote64 = false;
        // Every new registration counts as one write event, even if the writes below fail.
        _writes.Enqueue(_clock.GetTimestamp());
        try
        {
            _store.WriteFile(KbdArch.X64, file, x64);
            wrote64 = true;
            _store.WriteFile(KbdArch.Wow64, file, wow64);
        }
        catch (Exception ex)
        {
            LogFailure("write keyboard files", klid, ex);
            // If the x64 write failed, only that file is removed. If the WOW64 write failed after
            // x64 succeeded, both are removed.
            RemoveFile(KbdArch.X64, file);
            if (wrote64) RemoveFile(KbdArch.Wow64, file);
            return new(null, "write-failed", null);
        }

        // The row is never visible before its files are in place. The capture's language
        // is the fallback description.
        try
        {
            var name = table.Name.Length == 0 ? table.Language : table.Name;
            _store.WriteKey(klid, file, GalneviaKeyboardIds.LayoutIdText(number), "Galnevia: " + name,
                number, table.ShortId);
        }
        catch (Exception ex)
        {
            LogFailure("register the keyboard copy", klid, ex);
            // Files are removed only when the key deletion succeeded, so a key that may remain
            // never points at missing files.
            if (DeleteKey(klid)) { RemoveFile(KbdArch.X64, file); RemoveFile(KbdArch.Wow64, file); }
            return new(null, "register-failed", null);
        }
        // Set rather than incremented, because this registration is new.
        _holders[klid] = 1;
        return new(klid, null, "new");
    }

    void AnswerRelease(ControlPipeEvent.KeyboardRelease request, Action<string> reply)
    {
        string? failure;
        int deletedAtRestart = 0;
        try { failure = Release(request.Klid, out deletedAtRestart); }
        catch (Exception ex)
        {
            LogFailure("read the keyboard registration", null, ex);
            failure = "unsupported";
        }
        // The request's KLID is logged only when it parses; otherwise "-" is logged.
        var klid = GalneviaKeyboardIds.TryParseKlid(request.Klid, out _, out _) ? request.Klid : "-";
        _logger.LogInformation("Keyboard: release {Klid} -> {Result} ({Files} files deleted at restart)",
            klid, failure ?? "ok", deletedAtRestart);
        Reply(reply, ControlProtocol.FormatKeyboardReleased(request.Request, failure));
    }

    /// <summary>
    /// Returns null on success or an error code. Only a KLID that parses and matches an owned key
    /// is accepted.
    /// </summary>
    string? Release(string klid, out int atRestart)
    {
        atRestart = 0;
        if (_store.Unsupported is not null) return "unsupported";
        if (!GalneviaKeyboardIds.TryParseKlid(klid, out int number, out _)) return "unknown-klid";

        var keys = _store.ReadKeys();
        var ownsKey = keys.Any(key => OwnedNumber(key) == number &&
            string.Equals(key.Klid, klid, StringComparison.OrdinalIgnoreCase));
        if (!ownsKey) return "unknown-klid";

        // Example: a count of 2 drops to 1 and the key stays. The next release, or any release
        // when the count is 0 or unknown after cleanup, deletes the key.
        if (_holders.GetValueOrDefault(klid) > 1)
        {
            _holders[klid] = _holders[klid] - 1;
            return null;
        }
        // If the deletion fails, the holder count is left unchanged.
        if (!DeleteKey(klid)) return "unsupported";
        _holders.Remove(klid);

        var file = GalneviaKeyboardIds.FileName(number);

        // If another registration still uses the file, it stays for a later cleanup.
        if (IsReferenced(keys, file, klid)) return null;
        var x64 = RemoveFile(KbdArch.X64, file);
        var wow64 = RemoveFile(KbdArch.Wow64, file);
        // Counts 0 to 2 files that the store removes only at restart.
        atRestart = (x64 == FileRemoval.AtRestart ? 1 : 0) + (wow64 == FileRemoval.AtRestart ? 1 : 0);
        // RemoveFile returns null only when it caught an exception.
        return x64 is not null && wow64 is not null ? null : "unsupported";
    }

    /// <summary>
    /// Deletes every owned key first, building a keep set from the files named by each key that
    /// remains. It then lists both architecture folders and removes owned files and orphans not in
    /// the keep set. If the store is unsupported or ReadKeys fails, no file is deleted.
    /// </summary>
    KeyboardCleanupReport CleanStore()
    {
        _holders.Clear();
        var keysRemoved = 0;
        var deleted = 0;
        var atRestart = 0;
        var failures = 0;

        // A store that cannot enumerate must not abort cleanup.
        IReadOnlyList<string> ListFiles(KbdArch arch)
        {
            try { return _store.GalneviaFileNames(arch); }
            catch (Exception ex) { failures++; LogFailure("list keyboard files", arch.ToString(), ex); return Array.Empty<string>(); }
        }

        if (_store.Unsupported is null)
        {
            var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void Count(KbdArch arch, string file)
            {
                // Kept files are skipped; each other file is tallied by the store's removal
                // outcome.
                if (keep.Contains(file)) return;
                switch (RemoveFile(arch, file))
                {
                    case FileRemoval.Deleted: deleted++; break;
                    case FileRemoval.AtRestart: atRestart++; break;
                    case null: failures++; break;
                }
            }

            IReadOnlyList<KeyboardLayoutKey>? keys = null;
            try { keys = _store.ReadKeys(); }
            catch (Exception ex) { failures++; LogFailure("read keyboard registrations", null, ex); }
            if (keys is not null)
            {
                foreach (var key in keys)
                {
                    var number = OwnedNumber(key);
                    if (number is { } owns)
                    {
                        var file = GalneviaKeyboardIds.FileName(owns);
                        if (DeleteKey(key.Klid))
                        {
                            keysRemoved++;
                            owned.Add(file);
                            continue;
                        }
                        // Registration is untouched, so the files still back a live entry.
                        failures++;
                        keep.Add(file);
                    }
                    // A file that any remaining entry names is kept.
                    if (key.LayoutFile is { } named) keep.Add(named);
                }

                var x64Files = ListFiles(KbdArch.X64);
                var wow64Files = ListFiles(KbdArch.Wow64);

                // The lists come before any delete.
                foreach (var file in owned) { Count(KbdArch.X64, file); Count(KbdArch.Wow64, file); }
                // Excluding owned avoids removing and counting an owned file twice; what is left
                // are listed files no deleted key owned.
                foreach (var orphan in x64Files.Except(owned, StringComparer.OrdinalIgnoreCase))
                    Count(KbdArch.X64, orphan);
                foreach (var orphan in wow64Files.Except(owned, StringComparer.OrdinalIgnoreCase))
                    Count(KbdArch.Wow64, orphan);
            }
        }

        _logger.LogInformation("Keyboard: cleanup removed {Keys} keys and {Files} files ({AtRestart} at restart, {Failures} failures)",
            keysRemoved, deleted, atRestart, failures);
        return new KeyboardCleanupReport(keysRemoved, deleted, atRestart, failures);
    }

    /// <summary>
    /// Turns a store exception into false after logging it.
    /// </summary>
    bool DeleteKey(string klid)
    {
        try { _store.DeleteKey(klid); return true; }
        catch (Exception ex) { LogFailure("remove a keyboard registration", klid, ex); return false; }
    }

    /// <summary>
    /// Returns the store's outcome, or null after logging an exception.
    /// </summary>
    FileRemoval? RemoveFile(KbdArch arch, string file)
    {
        try { return _store.RemoveFile(arch, file); }
        catch (Exception ex) { LogFailure("remove a keyboard file", $"{arch}/{file}", ex); return null; }
    }

    bool Matches(KbdArch arch, string file, byte[] expected)
    {
        var current = _store.ReadFile(arch, file);
        // A missing file (null) counts as a mismatch and leads to a rewrite.
        return current is not null && expected.AsSpan().SequenceEqual(current);
    }

    /// <summary>
    /// Drops timestamps a full minute old, then checks the rest. Example: eight writes in the last
    /// minute means limited; once the oldest is 60 s old it is dropped, seven remain, and writing
    /// is allowed. This method never records a write itself.
    /// </summary>
    bool WritesLimited()
    {
        var now = _clock.GetTimestamp();
        while (_writes.TryPeek(out var at) && _clock.GetElapsedTime(at, now) >= WriteWindow)
            _writes.Dequeue();
        return _writes.Count >= MaxWritesPerMinute;
    }

    /// <summary>
    /// A key whose KLID parses but whose GalneviaId differs from the parsed number is not treated as
    /// owned.
    /// </summary>
    static int? OwnedNumber(KeyboardLayoutKey key) =>
        GalneviaKeyboardIds.TryParseKlid(key.Klid, out var number, out _) && key.GalneviaId == number
            ? number : null;

    /// <summary>
    /// Returns the first owned key in store order for this table whose KLID matches the language
    /// and whose boot map entry equals pair.
    /// </summary>
    static int? FindReusableNumber(IReadOnlyList<KeyboardLayoutKey> keys,
        IReadOnlyDictionary<int, string> bootMap, string shortId, string pair, ushort langId)
    {
        foreach (var key in keys)
        {
            if (key.GalneviaTable != shortId) continue;
            var number = OwnedNumber(key);
            if (number is not { } owns) continue;
            if (string.Equals(key.Klid, GalneviaKeyboardIds.Klid(owns, langId),
                    StringComparison.OrdinalIgnoreCase)
                && bootMap.TryGetValue(owns, out var current)
                && string.Equals(current, pair, StringComparison.OrdinalIgnoreCase))
                return owns;
        }
        return null;
    }

    static int? FindFreeNumber(IReadOnlyDictionary<int, string> bootMap,
        IReadOnlyList<KeyboardLayoutKey> keys) =>
        Enumerable.Range(512, 4096 - 512)
            .Cast<int?>().FirstOrDefault(n =>
            {
                var number = n!.Value;
                return !bootMap.ContainsKey(number) && !keys.Any(key => UsesNumber(key, number));
            });

    /// <summary>
    /// Any key counts, owned or not, if its KLID, layout id text or layout file matches the number.
    /// </summary>
    static bool UsesNumber(KeyboardLayoutKey key, int number) =>
        (GalneviaKeyboardIds.TryParseKlid(key.Klid, out int owned, out _) && owned == number)
        || string.Equals(key.LayoutId, GalneviaKeyboardIds.LayoutIdText(number), StringComparison.OrdinalIgnoreCase)
        || string.Equals(key.LayoutFile, GalneviaKeyboardIds.FileName(number), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A key other than exceptKlid references the file either by its LayoutFile or by its owned
    /// number. Only the second comparison is case-sensitive.
    /// </summary>
    static bool IsReferenced(IReadOnlyList<KeyboardLayoutKey> keys, string file, string exceptKlid) =>
        keys.Any(key => !string.Equals(key.Klid, exceptKlid, StringComparison.OrdinalIgnoreCase)
            && (string.Equals(key.LayoutFile, file, StringComparison.OrdinalIgnoreCase)
                || OwnedNumber(key) is { } owned && GalneviaKeyboardIds.FileName(owned) == file));

    void Reply(Action<string> reply, string line)
    {
        // Exceptions from the callback are logged and dropped, so a failed reply does not end the
        // worker thread.
        try { reply(line); }
        catch (Exception ex) { LogFailure("send a keyboard reply", null, ex); }
    }

    // Only the exception's type and code are logged; its message may include a path from a registry string.
    void LogFailure(string operation, string? target, Exception ex) =>
        _logger.LogWarning("Keyboard: could not {Operation} {Target} ({Error}, 0x{Code:X8})",
            operation, target, ex.GetType().Name, ex.HResult);

    /// <summary>
    /// Klid is set on success and Error on failure. Change says "new", "reused" or "repaired", and
    /// is logged as "refused" when null.
    /// </summary>
    readonly record struct InstallResult(string? Klid = null, string? Error = null, string? Change = null);

    /// <summary>
    /// Started lets CleanupAsync stop applying its timeout; Completed carries the report to every
    /// waiter.
    /// </summary>
    sealed class CleanupWork
    {
        public TaskCompletionSource Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<KeyboardCleanupReport> Completed { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Forwards only Warning and higher, formatted, to the callback; scopes are ignored.
    /// </summary>
    sealed class UninstallLogger : ILogger
    {
        private Action<string> _warning;
        public UninstallLogger(Action<string> warning) { _warning = warning; }
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;
        public void Log<TState>(LogLevel level, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> format)
        {
            if (IsEnabled(level)) _warning(format(state, exception));
        }
    }
}
