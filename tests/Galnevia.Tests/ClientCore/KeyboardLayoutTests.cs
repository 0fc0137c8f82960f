/*
 * Tests KeyboardLayoutSync, which offers the client's keyboard layouts to the host as table
 * messages and matches the host's state answers back to them by serial. Sync() wires it to the
 * _sent list, an _active flag and a ManualClock, so answer timeouts fire only when the test
 * advances the clock. Each layout is a one-key table, and a sent message is identified by parsing
 * its table back and reading the Id. The last test checks that SessionInput still releases a key
 * held through a monitor switch.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Input;
using Galnevia.Client.SelfCheck;
using Galnevia.Protocol.Session;
using Galnevia.Tests.Diagnostics;

namespace Galnevia.Tests.ClientCore;

/// <summary>The keyboard layouts offered to the host and the answers matched back to them.</summary>
public sealed class KeyboardLayoutTests
{
    /// <summary>
    /// The test layouts differ only in their source name, language and the character on key 0x04.
    /// The source name is what a notice later shows as LayoutName, for example "00000407" for
    /// German.
    /// </summary>
    static ClientKeyboardLayout Layout(string source, string language, char a) => new(KeyboardLayoutTable.Create(
        KeyboardPlatform.Windows, KeyboardShape.Ansi, source, language, source,
        [new KeyboardLayoutKey(0x04, a, char.ToUpperInvariant(a), char.ToUpperInvariant(a), a)]));

    static readonly ClientKeyboardLayout Us = Layout("00000409", "en-US", 'a');
    static readonly ClientKeyboardLayout French = Layout("0000040c", "fr-FR", 'q');
    static readonly ClientKeyboardLayout German = Layout("00000407", "de-DE", 'a');

    sealed class Source(KeyboardLayoutSnapshot snapshot) : IKeyboardLayoutSource
    {
        public KeyboardLayoutSnapshot Snapshot { get; private set; } = snapshot;
        public event Action<KeyboardLayoutSnapshot>? Changed;
        /// <summary>
        /// The new snapshot is stored before Changed fires, so handlers that read Snapshot see the
        /// new one.
        /// </summary>
        public void Change(KeyboardLayoutSnapshot next) => Changed?.Invoke(Snapshot = next);
    }

    readonly List<KeyboardLayoutMessage> _sent = [];
    readonly ManualClock _clock = new();
    bool _active;

    /// <summary>
    /// The send callback always reports success. _active is read on each call, so flipping it
    /// mid-test changes how later selections are treated.
    /// </summary>
    KeyboardLayoutSync Sync() => new(message => { _sent.Add(message); return true; }, () => _active, clock: _clock);

    /// <summary>
    /// A table that fails to parse yields "unreadable" instead of throwing, so it fails the
    /// assertion rather than the test run.
    /// </summary>
    static string IdOf(KeyboardLayoutMessage message) =>
        KeyboardLayoutTable.TryParse(message.Table.Span, out var table, out _) ? table.Id : "unreadable";

    [Fact]
    public void The_active_layout_goes_first_and_selected_then_new_layouts_are_offered_once()
    {
        var source = new Source(new([Us, French], French));
        var sync = Sync();
        var sentBeforeStart = -1;

        // The start callback records how many messages were already sent, which shows whether the
        // offers went out before it ran.
        Assert.True(sync.Start(source, () => { sentBeforeStart = _sent.Count; return true; }));

        Assert.Equal(2, sentBeforeStart);
        Assert.Equal([French.Wire.Id, Us.Wire.Id], _sent.Select(IdOf));
        // Only the active layout carries Select. The other offer has no flags.
        Assert.Equal([KeyboardLayoutFlags.Select, 0], _sent.Select(m => m.Flags));
        source.Change(new([Us, French, German], French));
        // The same snapshot arrives twice, but German is offered only once. Each of the three
        // messages has its own serial.
        source.Change(new([Us, French, German], French));
        Assert.Equal([French.Wire.Id, Us.Wire.Id, German.Wire.Id], _sent.Select(IdOf));
        Assert.Equal(3, _sent.Select(m => m.Serial).Distinct().Count());
    }

    [Fact]
    public void Only_the_answer_to_the_current_selection_counts_and_silence_becomes_a_notice()
    {
        var sync = Sync();
        sync.Start(new Source(new([Us], Us)), () => true);
        var first = _sent[0].Serial;
        sync.Select(French);
        var second = _sent[^1].Serial;

        // This answers the first serial, which the French selection has replaced, so it must be
        // ignored.
        sync.OnState(new KeyboardLayoutStateMessage(first, KeyboardLayoutResult.Failed, KeyboardLayoutReason.InstallFailed, "US"));
        Assert.Null(sync.CurrentNotice); // an answer to a selection since replaced
        sync.OnState(new KeyboardLayoutStateMessage(second, KeyboardLayoutResult.Failed, KeyboardLayoutReason.InstallFailed, "US"));
        Assert.Equal((KeyboardLayoutResult?)KeyboardLayoutResult.Failed, sync.CurrentNotice?.Result);
        Assert.Equal(KeyboardLayoutResult.Failed, sync.ActiveResult);

        // A new selection while active waits for its answer; none comes.
        _active = true;
        // While _active is true, the selection gets no notice until its answer arrives or the
        // timeout passes.
        sync.Select(German);
        Assert.Null(sync.CurrentNotice);
        // Advancing by exactly AnswerTimeout is enough to turn the silence into a notice naming
        // German, with no Result.
        _clock.Advance(KeyboardLayoutSync.AnswerTimeout);
        Assert.Equal("00000407", sync.CurrentNotice?.LayoutName);
        Assert.Null(sync.CurrentNotice?.Result);
    }

    [Fact]
    public void A_key_held_into_a_monitor_switch_goes_up_at_the_host_when_it_is_let_go()
    {
        var remote = new RecordingRemote();
        var input = new SessionInput(remote);

        input.Key(new KeyTransition(0x1d, false, false));
        input.ChangingMonitor = true; // the host switches, nothing released first
        // The key went down before the switch, and its release must still be forwarded: 0x1d
        // appears as 29 in both events, and IsDown is cleared.
        input.Key(new KeyTransition(0x1d, false, true));

        Assert.Equal(["key 29 down", "key 29 up"], remote.Events);
        Assert.False(input.IsDown(0x1d));
    }
}
