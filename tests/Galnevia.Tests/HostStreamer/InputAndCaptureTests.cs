/*
 * Covers two areas. The first is the keyboard layout switch, run against MadeUpKeyboard, whose
 * focused window takes any loaded layout unless it is marked refused. The second is the input
 * adapter's pointer hold, with a ghost pointer that records what it shows, together with
 * BlendPointer, which draws a pointer shape into a picture with four bytes per pixel. Keyboard
 * tests listen to OutcomeChanged and FirstActivation, then read MadeUpKeyboard's Layout and Loaded
 * to see what reached the session. Pointer tests configure a layout, yield the pointer to a named
 * guest and feed a physical move, after which client pointer input is shown on the ghost.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Capture;
using Galnevia.Host.Platform.Input;
using Galnevia.Host.Streamer.Platform;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galnevia.Tests.HostStreamer;

/// <summary>
/// The keyboard layout switch the streamer's keyboard layouts run on the injector thread, over a
/// made-up window that takes or refuses layouts, and the pointer drawn into captured pictures.
/// </summary>
public class InputAndCaptureTests
{
    private const nint English = 0x04090409;
    private const nint German = 0x04070407;
    private static readonly nint Copy = unchecked((nint)0xF2000407);

    [Fact]
    public void A_taken_layout_is_active_until_restored_and_a_refused_one_falls_back_to_its_stock_layout()
    {
        var windows = new MadeUpKeyboard();
        var keyboard = new KeyboardLayoutSwitch(windows, NullLogger.Instance);
        var outcomes = new List<KeyboardSwitchOutcome>();
        nint found = 0;
        // The handlers collect each reported outcome and the handle passed to FirstActivation.
        keyboard.OutcomeChanged += outcomes.Add;
        keyboard.FirstActivation += hkl => found = hkl;

        keyboard.Activate(Copy, "00000407", "a2000407");
        // Copy is loaded and not refused, so the window takes it and the outcome is Active.
        Assert.Equal([KeyboardSwitchOutcome.Active], outcomes);
        // FirstActivation hands over English, the layout the window had before, and Restore puts
        // it back.
        Assert.Equal(English, found);
        keyboard.Restore();
        Assert.Equal(English, windows.Layout);

        windows.Refused.Add(Copy);
        // Once Copy is refused, the switch loads "00000407", which MadeUpKeyboard answers with
        // German; the window takes it, and the switch lists German as loaded by itself.
        keyboard.Activate(Copy, "00000407", "a2000407");
        Assert.Equal(KeyboardSwitchOutcome.FallbackActive, outcomes[^1]);
        Assert.Equal(German, windows.Layout);
        Assert.Contains(German, keyboard.LoadedByUs);
    }

    [Fact]
    public void A_target_unloaded_under_the_switch_gives_way_to_its_fallback()
    {
        var windows = new MadeUpKeyboard();
        var keyboard = new KeyboardLayoutSwitch(windows, NullLogger.Instance);
        var outcomes = new List<KeyboardSwitchOutcome>();
        keyboard.OutcomeChanged += outcomes.Add;
        keyboard.Activate(Copy, "00000407", "a2000407");

        // Copy is taken out of the loaded set and the window reset to English, as if the layout
        // had been unloaded from outside; Tick notices this and falls back to German.
        windows.Loaded.Remove(Copy);
        windows.Layout = English;
        keyboard.Tick();
        Assert.Equal(KeyboardSwitchOutcome.TargetGoneStockFallback, outcomes[^1]);
        Assert.Equal(German, windows.Layout);
    }

    [Fact]
    public async Task While_the_person_at_the_pc_moves_the_mouse_the_clients_pointer_lands_on_the_ghost_where_its_monitor_is()
    {
        var ghost = new MadeUpGhost();
        // The guard always reports healthy.
        using var hold = new PointerHold(ghost, () => new InputGuardHealth(true, null), NullLogger.Instance);
        using var injector = new InputInjector();
        var input = new InputInjectorAdapter(injector, NullLogger.Instance, hold, () => []);
        var layout = new MonitorLayout([
            new MonitorDescriptor(1, 1920, 1080, 60, 0, 0, true),
            new MonitorDescriptor(2, 1280, 1024, 60, 1920, 0, false)]);
        Assert.Equal(StepStatus.Succeeded, (await input.ConfigureAsync(layout, [], default)).Status);

        input.YieldPointer("Ann");
        // The guest takes the pointer, and a physical move then starts the hold.
        hold.OnPhysical(PhysicalInputObservation.Move(3, 4, TimeSpan.Zero));
        Assert.True(input.PointerAbsolute(2, 10, 20));
        Assert.True(input.Button(PointerButton.Left, down: true));
        // Monitor 2's local (10, 20) is shown at desktop (1920 + 10, 20), both for the move and
        // again for the press, which also marks Down.
        Assert.Equal([("Ann", 1930, 20), ("Ann", 1930, 20)], ghost.Shown);
        Assert.Equal([GhostMark.Down], ghost.Marks);
        // An unknown monitor returns false.
        Assert.False(input.PointerAbsolute(3, 0, 0));
    }

    [Fact]
    public async Task A_click_on_the_ghost_lands_where_the_clients_relative_moves_took_its_pointer_before_the_hold()
    {
        var ghost = new MadeUpGhost();
        using var hold = new PointerHold(ghost, () => new InputGuardHealth(true, null), NullLogger.Instance);
        using var injector = new InputInjector();
        var input = new InputInjectorAdapter(injector, NullLogger.Instance, hold, () => []);
        var layout = new MonitorLayout([new MonitorDescriptor(1, 1920, 1080, 60, 0, 0, true)]);
        Assert.Equal(StepStatus.Succeeded, (await input.ConfigureAsync(layout, [], default)).Status);

        input.YieldPointer("Ann");
        input.PointerAbsolute(1, 100, 100);
        // Absolute (100, 100) and then relative (30, −40) leave the pointer at (130, 60); neither
        // is shown, because both come before the hold.
        input.PointerRelative(30, -40);
        hold.OnPhysical(PhysicalInputObservation.Move(3, 4, TimeSpan.Zero));
        Assert.True(input.Button(PointerButton.Left, down: true));
        // Only the press after the hold is shown, at the position the earlier moves reached.
        Assert.Equal([("Ann", 130, 60)], ghost.Shown);
    }

    [Theory]
    // Colour: half alpha mixes the pointer's and the screen's colour.
    [InlineData(2, new byte[] { 200, 100, 0, 128 }, new byte[] { 100, 50, 0 })]
    // Masked colour: mask 0 puts the pointer's colour, mask 0xFF turns the screen's by it.
    [InlineData(4, new byte[] { 10, 20, 30, 0 }, new byte[] { 10, 20, 30 })]
    [InlineData(4, new byte[] { 0xFF, 0, 0x0F, 0xFF }, new byte[] { 0xFF, 0, 0x0F })]
    public void The_pointer_is_drawn_into_the_picture_the_way_windows_draws_its_kind(int kind, byte[] pixel, byte[] expected)
    {
        var shape = new PointerShape(kind, 1, 1, 0, 0, 4, pixel);
        var box = new byte[] { 0, 0, 0, 0 };
        DxgiDuplicationCapturer.BlendPointer(shape, box, 4, 0, 0, 1, 1);
        // Only the first three bytes are compared.
        Assert.Equal(expected, box[..3]);
    }

    [Fact]
    public void A_monochrome_pointer_keeps_where_its_and_mask_is_set_and_inverts_where_its_xor_mask_is()
    {
        // Two pixels wide, one row: the AND row keeps the first pixel, the XOR row inverts the second.
        var shape = new PointerShape(1, 2, 2, 0, 0, 1, [0b1000_0000, 0b0100_0000]);
        var box = new byte[] { 7, 7, 7, 0, 7, 7, 7, 0 };
        DxgiDuplicationCapturer.BlendPointer(shape, box, 8, 0, 0, 2, 1);
        // The first pixel keeps its 7s, while the second becomes 0 XOR 0xFF in each colour byte;
        // the fourth byte stays 0.
        Assert.Equal(new byte[] { 7, 7, 7, 0, 0xFF, 0xFF, 0xFF, 0 }, box);
    }

    /// <summary>
    /// Records each show and press; Hide does nothing.
    /// </summary>
    private sealed class MadeUpGhost : IGhostPointer
    {
        public List<(string Guest, int X, int Y)> Shown { get; } = [];
        public List<GhostMark> Marks { get; } = [];

        public void Show(string guest, int x, int y) => Shown.Add((guest, x, y));

        public void Press(GhostMark mark) => Marks.Add(mark);

        public void Hide()
        {
        }
    }

    /// <summary>One focused window on a made-up session that takes any loaded layout but the refused ones.</summary>
    private sealed class MadeUpKeyboard : IKeyboardWin32
    {
        /// <summary>
        /// Loaded starts with English and Copy, and the window's layout starts as English.
        /// </summary>
        public HashSet<nint> Loaded { get; } = [English, Copy];
        public HashSet<nint> Refused { get; } = [];
        public nint Layout { get; set; } = English;

        /// <summary>
        /// Only "00000407" loads German; any other id returns handle 0, which is still added to
        /// Loaded, and error is always 0.
        /// </summary>
        public nint Load(string klid, out int error)
        {
            error = 0;
            var hkl = klid == "00000407" ? German : 0;
            Loaded.Add(hkl);
            return hkl;
        }

        public bool Unload(nint hkl) => Loaded.Remove(hkl);

        IReadOnlyList<nint> IKeyboardWin32.Loaded() => [.. Loaded];

        public (nint Window, uint Thread)? Focus() => (1, 7);

        public nint LayoutOf(uint thread) => Layout;

        /// <summary>
        /// Request returns true even when the layout is refused, so whether it worked shows only in
        /// what LayoutOf reports afterwards.
        /// </summary>
        public bool Request(nint window, nint hkl)
        {
            if (Loaded.Contains(hkl) && !Refused.Contains(hkl))
            {
                Layout = hkl;
            }

            return true;
        }

        public bool Exists(nint window) => true;

        public IReadOnlyList<(nint Window, uint Thread)> TopLevelWindows(int max) => [(1, 7)];

        public string? ProcessNameOf(nint window) => "editor";

        public string? InputDesktop => "Default";

        public long NowMs { get; private set; }

        /// <summary>
        /// Sleep advances NowMs without waiting, so timed waits run instantly.
        /// </summary>
        public void Sleep(int milliseconds) => NowMs += milliseconds;
    }
}
