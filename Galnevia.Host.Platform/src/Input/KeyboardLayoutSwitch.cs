/*
 * Switches the keyboard layout of the window that takes the typing, and keeps it switched. All of
 * it runs on the input injector's thread: Activate asks the focused window for the target layout
 * and checks that it took, BeforeKeyDown asks again whenever the focus moved to a window with
 * another layout, and Tick notices a target that was unloaded under it. Where the target cannot be
 * had, the stock layout named as its fallback is loaded and asked for instead. Restore puts every
 * window that carries one of the layouts switched to back on the layout the first activation
 * found, and Unload does the same before unloading. The first activation hands out the layout it
 * found, so a later run can restore it after a crash (CleanupAtStart).
 */
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Platform.Input;

/// <summary>What became of an asked-for layout.</summary>
public enum KeyboardSwitchOutcome
{
    /// <summary>The layout is active.</summary>
    Active = 0,

    /// <summary>The layout could not be activated; its fallback stock layout is active.</summary>
    FallbackActive = 1,

    /// <summary>The layout was unloaded while active; its fallback stock layout is active.</summary>
    TargetGoneStockFallback = 2,

    /// <summary>Neither the layout nor its fallback could be activated.</summary>
    AllFallbacksFailed = 3,

    /// <summary>The layout was unloaded while active and nothing took its place but what Windows chose.</summary>
    ActivationReverted = 4,
}

/// <summary>Activates keyboard layouts in the focused window and takes them back; injector thread only.</summary>
public sealed class KeyboardLayoutSwitch
{
    /// <summary>How long a window is given to take a requested layout.</summary>
    private const int TakeWaitMs = 150;

    private const int PollMs = 5;

    /// <summary>Most top-level windows walked when a layout is taken back.</summary>
    private const int MaxWindows = 512;

    private readonly IKeyboardWin32 _win32;
    private readonly ILogger _logger;

    /// <summary>The layout the focused window is kept on, or 0 when none is.</summary>
    private nint _target;

    private string? _targetKlid;
    private string? _fallbackKlid;

    /// <summary>The layout found before the first activation, which Restore returns to; 0 before it.</summary>
    private nint _restoreTo;

    /// <summary>The layouts switched to since the last restore.</summary>
    private readonly HashSet<nint> _switchedTo = [];

    /// <summary>The last outcome told, so repeats are not told again.</summary>
    private KeyboardSwitchOutcome? _outcome;

    public KeyboardLayoutSwitch(IKeyboardWin32 win32, ILogger logger)
    {
        _win32 = win32 ?? throw new ArgumentNullException(nameof(win32));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>The first activation since the last restore, with the layout it found.</summary>
    public event Action<nint>? FirstActivation;

    /// <summary>What became of the asked-for layout.</summary>
    public event Action<KeyboardSwitchOutcome>? OutcomeChanged;

    /// <summary>Layouts this switch, or the preparation that handed them over, loaded; they are unloaded by <see cref="Unload"/>.</summary>
    public HashSet<nint> LoadedByUs { get; } = [];

    /// <summary>The layout the focused window ended on with the last outcome.</summary>
    public nint OutcomeLayout { get; private set; }

    /// <summary>
    /// Makes <paramref name="hkl"/> the layout of the focused window and keeps it there; where it
    /// does not take, the stock layout <paramref name="fallbackKlid"/> is tried.
    /// </summary>
    public void Activate(nint hkl, string? fallbackKlid, string klid)
    {
        var focus = _win32.Focus();
        if (_restoreTo == 0 && focus is { } found && _win32.LayoutOf(found.Thread) is var current and not 0)
        {
            _restoreTo = current;
            FirstActivation?.Invoke(current);
        }

        _target = hkl;
        _targetKlid = klid;
        _fallbackKlid = fallbackKlid;
        _outcome = null;
        if (Apply(hkl))
        {
            Tell(KeyboardSwitchOutcome.Active);
            return;
        }

        _logger.LogWarning("Keyboard layout {Klid} was not taken by {Program}", klid, ProgramOfFocus());
        FallBack(KeyboardSwitchOutcome.FallbackActive);
    }

    /// <summary>Before a key goes down: the focused window is brought onto the target layout.</summary>
    public void BeforeKeyDown()
    {
        if (_target == 0 || _win32.Focus() is not { } focus || _win32.LayoutOf(focus.Thread) == _target)
        {
            return;
        }

        if (!_win32.Loaded().Contains(_target))
        {
            TargetGone();
            return;
        }

        Apply(_target);
    }

    /// <summary>Notices a target layout that was unloaded.</summary>
    public void Tick()
    {
        if (_target != 0 && _outcome is KeyboardSwitchOutcome.Active && !_win32.Loaded().Contains(_target))
        {
            TargetGone();
        }
    }

    /// <summary>Takes the switched-to layouts back: every window that carries one returns to the layout found first.</summary>
    public void Restore()
    {
        _target = 0;
        _targetKlid = null;
        _fallbackKlid = null;
        _outcome = null;
        if (_restoreTo != 0)
        {
            MoveWindowsOff(_switchedTo, _restoreTo);
        }

        _switchedTo.Clear();
        _restoreTo = 0;
    }

    /// <summary>Unloads the layouts, after moving every window that carries one onto another layout.</summary>
    public void Unload(IEnumerable<nint> hkls)
    {
        var doomed = hkls.Where(hkl => hkl != 0).ToHashSet();
        if (doomed.Count == 0)
        {
            return;
        }

        var loaded = _win32.Loaded();
        var refuge = _restoreTo != 0 && !doomed.Contains(_restoreTo) && loaded.Contains(_restoreTo)
            ? _restoreTo
            : loaded.FirstOrDefault(hkl => !doomed.Contains(hkl) && !GalneviaKeyboardIds.IsGalneviaHkl(hkl, out _));
        if (refuge != 0)
        {
            MoveWindowsOff(doomed, refuge);
        }

        foreach (var hkl in doomed.Where(loaded.Contains))
        {
            if (_win32.Unload(hkl))
            {
                LoadedByUs.Remove(hkl);
                _switchedTo.Remove(hkl);
            }
            else
            {
                _logger.LogWarning("Keyboard layout {Hkl:X8} could not be unloaded", (long)hkl);
            }
        }
    }

    /// <summary>
    /// Undoes what an earlier run left: windows on a Galnevia layout nobody claims go back to
    /// <paramref name="target"/> where it is still loaded, and those layouts are unloaded.
    /// </summary>
    /// <param name="target">The layout the earlier run found first, or null when it is not known.</param>
    /// <param name="claimed">Whether a registered layout that is not a copy carries the layout id.</param>
    public void CleanupAtStart(nint? target, Func<ushort, bool> claimed)
    {
        ArgumentNullException.ThrowIfNull(claimed);
        var leftovers = _win32.Loaded()
            .Where(hkl => GalneviaKeyboardIds.IsGalneviaHkl(hkl, out var number)
                && !claimed(GalneviaKeyboardIds.LayoutId(number)))
            .ToArray();
        if (leftovers.Length == 0)
        {
            return;
        }

        _logger.LogInformation("Keyboard: {Count} layout(s) of an earlier run are taken back", leftovers.Length);
        if (target is { } previous && previous != 0 && !leftovers.Contains(previous) && _win32.Loaded().Contains(previous))
        {
            _restoreTo = previous;
        }

        Unload(leftovers);
        _restoreTo = 0;
    }

    /// <summary>Asks the focused window for the layout and waits for it to take; true when it did.</summary>
    private bool Apply(nint hkl)
    {
        if (_win32.Focus() is not { } focus)
        {
            return false;
        }

        _switchedTo.Add(hkl);
        if (_win32.LayoutOf(focus.Thread) == hkl)
        {
            OutcomeLayout = hkl;
            return true;
        }

        if (!_win32.Request(focus.Window, hkl))
        {
            OutcomeLayout = _win32.LayoutOf(focus.Thread);
            return false;
        }

        // The request is posted; the window's thread changes layout when it reads it.
        var until = _win32.NowMs + TakeWaitMs;
        while (true)
        {
            var layout = _win32.LayoutOf(focus.Thread);
            if (layout == hkl || _win32.NowMs >= until || !_win32.Exists(focus.Window))
            {
                OutcomeLayout = layout;
                return layout == hkl;
            }

            _win32.Sleep(PollMs);
        }
    }

    /// <summary>The target went away: its fallback takes its place where there is one.</summary>
    private void TargetGone()
    {
        _logger.LogWarning("Keyboard layout {Klid} was unloaded while active", _targetKlid);
        _switchedTo.Remove(_target);
        _target = 0;
        if (_fallbackKlid is null)
        {
            OutcomeLayout = _win32.Focus() is { } focus ? _win32.LayoutOf(focus.Thread) : 0;
            Tell(KeyboardSwitchOutcome.ActivationReverted);
            return;
        }

        FallBack(KeyboardSwitchOutcome.TargetGoneStockFallback);
    }

    /// <summary>Loads and activates the fallback stock layout, telling <paramref name="success"/> when it takes.</summary>
    private void FallBack(KeyboardSwitchOutcome success)
    {
        if (_fallbackKlid is { } klid)
        {
            var before = _win32.Loaded();
            var fallback = _win32.Load(klid, out var error);
            if (fallback != 0 && !GalneviaKeyboardIds.IsGalneviaHkl(fallback, out _))
            {
                if (!before.Contains(fallback))
                {
                    LoadedByUs.Add(fallback);
                }

                if (Apply(fallback))
                {
                    _target = fallback;
                    Tell(success);
                    return;
                }
            }
            else
            {
                _logger.LogWarning("Keyboard layout {Klid} could not load as a fallback ({Error})", klid, error);
            }
        }

        _target = 0;
        Tell(KeyboardSwitchOutcome.AllFallbacksFailed);
    }

    private void Tell(KeyboardSwitchOutcome outcome)
    {
        if (_outcome == outcome)
        {
            return;
        }

        _outcome = outcome;
        OutcomeChanged?.Invoke(outcome);
    }

    /// <summary>Asks every top-level window, and the focused one, that carries one of the layouts for the refuge layout.</summary>
    private void MoveWindowsOff(IReadOnlyCollection<nint> layouts, nint refuge)
    {
        if (layouts.Count == 0)
        {
            return;
        }

        var windows = _win32.TopLevelWindows(MaxWindows).ToList();
        if (_win32.Focus() is { } focus)
        {
            windows.Add(focus);
        }

        foreach (var (window, thread) in windows.Distinct())
        {
            if (layouts.Contains(_win32.LayoutOf(thread)) && !_win32.Request(window, refuge))
            {
                _logger.LogDebug("Keyboard: {Program} did not take the request to change its layout", _win32.ProcessNameOf(window));
            }
        }
    }

    private string ProgramOfFocus() => _win32.Focus() is { } focus ? _win32.ProcessNameOf(focus.Window) ?? "an unknown program" : "no window";
}
