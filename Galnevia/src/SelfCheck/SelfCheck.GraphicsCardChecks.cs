/*
 * Runs self-checks of graphics-card choice at three levels: a SettingsView over a FakeGraphics
 * catalogue, a GraphicsDevice on the cards of the machine it runs on, and a ClientShell started
 * from a settings file in a temporary folder. The form checks build a context with ContextOf, wait
 * with Pump.Until until the card lists are shown, then pick entries and compare the
 * ClientSettings, the catalogue's Chosen list, the Changed count and a RecordingLog. When the
 * hardware cannot support a step, the check adds a note and returns early. Checks that compare
 * English labels switch to English and restore the previous language in a finally block.
 */
namespace Galnevia.Client.SelfCheck;

using Galnevia.Client.Localization;
using Galnevia.Client.Rendering;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;

/// <summary>
/// Checks of the choice of graphics cards in Settings: the page against the cards of a made-up PC,
/// the device against the cards of this PC, and the shell against the card its settings file names.
/// </summary>
internal static class GraphicsCardChecks
{
    /// <summary>
    /// The automatic entry carries the most powerful card's name in parentheses; MadeUpCards.Lists
    /// names Discrete as that card, so this is the label the page is expected to show first in both
    /// lists.
    /// </summary>
    private const string MostPowerful = "The most powerful (" + MadeUpCards.Discrete + ")";

    /// <summary>
    /// Only the graphics catalogue and the log vary between checks; the rest of the context is the
    /// fake catalogues, the two-screen fake screens and nulls.
    /// </summary>
    private static SettingsContext ContextOf(IGraphicsCatalogue graphics, Microsoft.Extensions.Logging.ILogger? log) =>
        new("alice", "0.1.1-dev.1", new FakeCatalogues(), new FakeScreens(FormChecks.TwoScreens), null, null, graphics, log, null, null);

    /// <summary>
    /// The page in front of a PC with two cards. It is filled when the PC has answered, never before;
    /// a card chosen for decoding is kept by its name, the processor as software and the most powerful
    /// card as no name, and each choice is told; a card chosen for encoding goes to the host and is no
    /// change of the settings; a card the host refuses is logged and the list goes back; what is
    /// written down shows as what is chosen.
    /// </summary>
    public static void ThePageOfTheGraphicsCard()
    {
        // The expected labels, such as "Processor" and "The most powerful", are English, so
        // English is forced here and the previous language is put back in finally, whatever the
        // outcome.
        UiLanguage was = Tr.Language;
        Tr.Use(UiLanguage.English);
        try
        {
            // Encoding can be chosen and no encode card is set yet, so both lists start on the
            // automatic entry.
            FakeGraphics graphics = new(MadeUpCards.Lists(true, null));
            RecordingLog log = new();
            ClientSettings settings = new();
            using SettingsView form = new(settings, ContextOf(graphics, log), SettingsPage.Graphics);
            int changes = 0;
            // Every Changed event is counted; the expected totals of 1, 2 and 3 below rely on each
            // decoding pick raising exactly one event.
            form.Changed += (_, _) => changes++;

            // Checked before any pumping: the lists must not be filled synchronously by the
            // constructor, only once the catalogue's answer has been processed.
            Expect.True(!form.CardsShown, "the lists are filled when the PC has answered, not before");
            Pump.Until(() => form.CardsShown, "the cards of the made-up PC");
            Expect.Same(
                new[] { MostPowerful, MadeUpCards.Discrete, MadeUpCards.Integrated, "Processor" },
                form.DecodingItems, "to decode on: the most powerful card with its name, every card that decodes, the processor");
            Expect.Equal(MostPowerful, form.DecodingShown, "the most powerful card is chosen to begin with");
            Expect.True(form.EncodingOffered, "a host that reads the choice has its list");
            Expect.Same(
                new[] { MostPowerful, MadeUpCards.Discrete, MadeUpCards.Integrated },
                form.EncodingItems, "to encode on: the most powerful card with its name and every card, no processor");
            Expect.Equal(MostPowerful, form.EncodingShown, "the most powerful card is chosen to begin with");

            // The three decoding entries map to settings as follows: a named card gives "auto"
            // plus the name, Processor gives "software" with no name, and the automatic entry
            // gives "auto" with no name.
            form.PickDecoding(MadeUpCards.Integrated);
            Expect.True(settings is { VideoDecoder: "auto", DecoderCard: MadeUpCards.Integrated },
                "a card is kept by its name");
            Expect.Equal(1, changes, "and told");

            form.PickDecoding("Processor");
            Expect.True(settings is { VideoDecoder: "software", DecoderCard: null },
                "the processor is software, with no card");
            Expect.Equal(2, changes, "and told");

            form.PickDecoding(MostPowerful);
            Expect.True(settings is { VideoDecoder: "auto", DecoderCard: null },
                "the most powerful card is no name");
            Expect.Equal(3, changes, "and told");

            // Encoding picks go to the catalogue's TryChooseEncoding, which records them in
            // Chosen; a null (the automatic entry) is shown as "-" so both sequences compare as
            // strings.
            form.PickEncoding(MadeUpCards.Integrated);
            Expect.Same(new[] { MadeUpCards.Integrated }, graphics.Chosen.Select(card => card ?? "-"),
                "a card to encode on is set where the host reads it");
            form.PickEncoding(MostPowerful);
            Expect.Same(new[] { MadeUpCards.Integrated, "-" }, graphics.Chosen.Select(card => card ?? "-"),
                "the most powerful card is set as no name");
            // Still 3: encoding picks reach the host only, so neither the Changed count nor the
            // decoder settings may move.
            Expect.Equal(3, changes, "none of it is a change of the settings of the person");
            Expect.True(settings is { VideoDecoder: "auto", DecoderCard: null },
                "and the settings are as they were");

            // A card the host refuses is let go of: the list says the card that is set.
            form.PickEncoding(MadeUpCards.Integrated);
            graphics.Refuse = true;
            // With Refuse set, TryChooseEncoding returns false with its reason and adds nothing to
            // Chosen; the page is expected to show Integrated again and to log exactly one line
            // naming Discrete and quoting that reason.
            form.PickEncoding(MadeUpCards.Discrete);
            Expect.Equal(MadeUpCards.Integrated, form.EncodingShown, "a card that is refused puts the list back to the one chosen before");
            Expect.True(log.Lines.Count == 1 && log.Lines[0].Contains(MadeUpCards.Discrete, StringComparison.Ordinal)
                && log.Lines[0].Contains("the key may not be written", StringComparison.Ordinal),
                "and the log says which card and why: " + string.Join(" | ", log.Lines));
            // Cleared so the catalogue accepts encode cards again for the rest of the check.
            graphics.Refuse = false;

            // What is written down reads as what is chosen.
            changes = 0;
            settings.VideoDecoder = "software";
            settings.DecoderCard = null;
            form.Reopen();
            Expect.Equal("Processor", form.DecodingShown, "software shows the processor");
            settings.VideoDecoder = "auto";
            // Lower-case on purpose: the page must match the stored name to the listed card
            // ignoring case.
            settings.DecoderCard = "intel(r) uhd graphics";
            form.Reopen();
            Expect.Equal(MadeUpCards.Integrated, form.DecodingShown, "a card shows by its name, letter case aside");
            // A name not among the catalogue's cards falls back to the automatic entry.
            settings.DecoderCard = "Radeon HD 9999";
            form.Reopen();
            Expect.Equal(MostPowerful, form.DecodingShown, "a card the PC has not shows as the most powerful one, which is what is taken");
            // Integrated was the last encode card the catalogue accepted, and Reopen does not
            // reset it.
            Expect.Equal(MadeUpCards.Integrated, form.EncodingShown, "the card to encode on stays as it was chosen");
            Expect.Equal(0, changes, "showing a choice is no change");
        }
        finally
        {
            Tr.Use(was);
        }
    }

    /// <summary>
    /// A host that reads no choice has no list; a PC whose cards cannot be listed offers none, yet
    /// still the two choices the program has — and says why in the log.
    /// </summary>
    public static void ThePageWithoutCardsToChoose()
    {
        UiLanguage was = Tr.Language;
        Tr.Use(UiLanguage.English);
        try
        {
            using SettingsView plain = new(new ClientSettings(),
                ContextOf(new FakeGraphics(MadeUpCards.Lists(false, null)), null), SettingsPage.Graphics);
            Pump.Until(() => plain.CardsShown, "the cards of the made-up PC");
            Expect.True(!plain.EncodingOffered, "a host that reads no choice has no list of the card to encode on");
            // Four entries: the automatic one, Discrete, Integrated and Processor, the same as
            // when encoding can be chosen.
            Expect.Equal(4, plain.DecodingItems.Count,
                "but the card to decode on is chosen as ever");

            // No decode or encode cards and no most powerful card, but encoding can be chosen; the
            // automatic label then names the processor, and the encode list keeps only its
            // automatic entry.
            FakeGraphics softwareOnly = new(new CardLists(Array.Empty<string>(), null, true, Array.Empty<string>(), null, null));
            using SettingsView processorOnly = new(new ClientSettings(), ContextOf(softwareOnly, null), SettingsPage.Graphics);
            Pump.Until(() => processorOnly.CardsShown, "the cards of the made-up PC");
            Expect.Same(
                new[] { "The most powerful (Processor)", "Processor" },
                processorOnly.DecodingItems, "no card decodes: the processor does, whichever is chosen");
            Expect.Same(new[] { "The most powerful (Processor)" }, processorOnly.EncodingItems, "and no card to encode on is named");

            RecordingLog log = new();
            // Fail makes Find throw, standing in for a machine whose cards cannot be enumerated;
            // the page must still offer the automatic entry and Processor, hide the encode list,
            // and log one line.
            FakeGraphics cardsUnlistable = new(MadeUpCards.Lists(true, null)) { Fail = true };
            using SettingsView failing = new(new ClientSettings(), ContextOf(cardsUnlistable, log), SettingsPage.Graphics);
            Pump.Until(() => failing.CardsShown, "the answer of a PC whose cards cannot be listed");
            Expect.Same(
                new[] { "The most powerful (Processor)", "Processor" },
                failing.DecodingItems, "cards that cannot be listed leave the two choices the program has without any");
            Expect.True(!failing.EncodingOffered, "and no list of the card to encode on");
            Expect.True(log.Lines.Count == 1 && log.Lines[0].Contains("could not be listed", StringComparison.Ordinal),
                "and the log says so: " + string.Join(" | ", log.Lines));
        }
        finally
        {
            Tr.Use(was);
        }
    }

    /// <summary>
    /// The device is made on the card that was chosen. First the rule: a card is found by its name,
    /// letter case and the spaces around it aside, and a preference the PC cannot meet gives way to
    /// the most powerful card, and the device says why. Then the device on this PC: with no session on
    /// it the device is let go of at once when the card is changed; while a session is on it the
    /// device is kept, and the last session to let go of it takes it away; when the card that was
    /// chosen is the card of the device, nothing is unmet.
    /// </summary>
    public static void TheDeviceIsMadeOnTheCardThatWasChosen()
    {
        // IndexOfNamed is checked against a fixed list first, so the matching rule is proven even
        // where no device can be made.
        string[] list = ["NVIDIA GeForce RTX 2050", "Intel(R) UHD Graphics", "AMD Radeon(TM) R4 Graphics"];
        Expect.Equal(1, GraphicsInstance.IndexOfNamed(list, " intel(r) uhd graphics "),
            "a card is found by its name, letter case and the spaces around it aside");
        Expect.Equal(0, GraphicsInstance.IndexOfNamed(list, "NVIDIA GeForce RTX 2050"), "the first card too");
        Expect.Equal(-1, GraphicsInstance.IndexOfNamed(list, "Voodoo 3dfx"), "a card the PC has not is no card");
        Expect.Equal(-1, GraphicsInstance.IndexOfNamed(list, null), "no name is no card");
        Expect.Equal(-1, GraphicsInstance.IndexOfNamed(list, "   "), "spaces are no name");
        Expect.Equal(-1, GraphicsInstance.IndexOfNamed(Array.Empty<string>(), list[0]), "a PC without cards has none");

        // Current may be null on a machine without a usable device; Failure then holds the reason,
        // and the rest of the check is skipped with a note rather than failed.
        GraphicsDevice graphics = new();
        GraphicsInstance? first = graphics.Current;
        if (first == null)
        {
            Notes.Add("no Direct3D 11 device could be made here (" + graphics.Failure + "); the change of the card was not tried");
            return;
        }
        // The async card query is waited on synchronously because the check itself is synchronous.
        DecodingCards cards = GraphicsDevice.DecodingCardsAsync().GetAwaiter().GetResult();
        // When the first device can decode, the most powerful decode card must equal its trimmed
        // adapter name; when it cannot, no most powerful card is expected.
        Expect.Equal(first.CanDecode ? first.AdapterName.Trim() : null, cards.MostPowerful,
            "the card the rule takes for decoding is the one the device is made on");
        Expect.Equal(string.Empty, first.PreferenceUnmet, "with no card chosen nothing is unmet");

        // No session holds the device, so preferring an unknown card releases it immediately; the
        // next read of Current builds a new one with a higher Generation on the fallback card.
        graphics.Prefer("No Such Card 9000");
        Expect.True(!graphics.IsCurrent(first), "with no session on it the device is let go of at once when the card is changed");
        GraphicsInstance second = graphics.Current ?? throw new SelfCheckException("there is no device after the card was changed");
        Expect.True(second.Generation > first.Generation, "and the next ask makes another");
        Expect.Equal(first.AdapterName, second.AdapterName, "a card the PC has not gives way to the most powerful one");
        Expect.Contains(second.PreferenceUnmet, "no graphics card", "and the device says why");

        if (!second.IsHardware)
        {
            Notes.Add("this PC has no graphics card, only the software rasterizer; the device on a card that was chosen was not tried");
            return;
        }

        // Picks any decode card other than the current adapter, ignoring case, so the later device
        // can be told apart from the most powerful one; null when this machine has only one.
        string? other = cards.Names.FirstOrDefault(name => !string.Equals(name, second.AdapterName.Trim(), StringComparison.OrdinalIgnoreCase));
        // While Hold is in effect, Prefer must leave the current device in place; disposing the
        // hold at the end of the block releases it at once.
        using (graphics.Hold())
        {
            graphics.Prefer(other ?? second.AdapterName);
            Expect.True(graphics.IsCurrent(second), "a session that is on the device keeps it when the card is changed");
        }
        Expect.True(!graphics.IsCurrent(second), "the last session to let go of it takes it away at once, not after the rest");
        GraphicsInstance third = graphics.Current ?? throw new SelfCheckException("there is no device after the session ended");
        Expect.Equal(string.Empty, third.PreferenceUnmet, "the card that was chosen is there: nothing is unmet");
        if (other != null)
        {
            Expect.Equal(other, third.AdapterName.Trim(), "the next device is made on the card that was chosen, not on the most powerful one");
        }
        else
        {
            Notes.Add("this PC has one card that decodes; the device on a second card was not tried");
        }

        // The upper-cased name of the current adapter counts as the same card, so the device stays
        // current.
        graphics.Prefer(third.AdapterName.ToUpperInvariant());
        Expect.True(graphics.IsCurrent(third), "the same card again, in other letters, changes nothing");
        // Preferring null clears the preference and releases a device that was built on a chosen
        // card.
        graphics.Prefer(null);
        Expect.True(!graphics.IsCurrent(third) && graphics.Preferred == null, "no card is the most powerful one: the device is let go of");
    }

    /// <summary>
    /// The real shell: the card the settings file begins with is the card of the device from the
    /// start, and a card chosen in the form goes to the device and into the file the instant it is
    /// chosen. Only here, where a Direct3D 11 device exists at all.
    /// </summary>
    public static void TheShellTellsTheDeviceTheCardOfTheSettings()
    {
        UiLanguage was = Tr.Language;
        Tr.Use(UiLanguage.English);
        // A fresh folder named with a GUID keeps this run's settings file apart from any other.
        string appData = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(appData);
        // The decoder card is written with surrounding spaces and is not on any machine; the
        // shared device is expected to hold it trimmed as soon as the shell is built.
        File.WriteAllText(Path.Combine(appData, "client.json"),
            "{\"userName\":\"alice\",\"decoderCard\":\" No Such Card 9000 \"}");
        ClientShell shell = new(appData, new ClientShellOptions
        {
            Screens = new FakeScreens(FormChecks.TwoScreens),
            ShowWindows = false,
            BuiltInServerUrl = "http://own.example:47101",
            Logins = new MemoryLoginStore()
        });
        SettingsView? opened = null;
        try
        {
            Expect.Equal("No Such Card 9000", GraphicsDevice.Shared.Preferred,
                "the card of the file is the card of the device from the start");

            SettingsView form = shell.OpenSettings(SettingsPage.Graphics);
            opened = form;
            Pump.Until(() => form.CardsShown, "the cards of this PC");
            // A second store over the same folder reads back what the form saved, so each pick is
            // checked on disk as well as on the device.
            ClientSettingsStore store = new(appData);

            Expect.True(form.DecodingShown.StartsWith("The most powerful", StringComparison.Ordinal),
                "a card the PC has not shows as the most powerful one");

            form.PickDecoding("Processor");
            Expect.True(GraphicsDevice.Shared.Preferred == null, "the processor needs no card");
            ClientSettings? saved = store.Load();
            Expect.True(saved is { VideoDecoder: "software", DecoderCard: null },
                "and the file says so");

            // Entry 0 is always the automatic one, whatever the cards of this machine are called.
            form.PickDecoding(form.DecodingItems[0]);
            Expect.True(GraphicsDevice.Shared.Preferred == null && store.Load() is { VideoDecoder: "auto", DecoderCard: null },
                "the most powerful card is none in the file either");

            // More than two entries means at least one named card sits between the automatic entry
            // and Processor.
            if (form.DecodingItems.Count > 2)
            {
                string card = form.DecodingItems[1];
                form.PickDecoding(card);
                Expect.Equal(card, GraphicsDevice.Shared.Preferred, "a card of the list goes to the device by its name");
                Expect.Equal(card, store.Load()!.DecoderCard, "and into the file");
            }
            else
            {
                Notes.Add("this PC has no card that decodes; the choice of a card was not tried");
            }
        }
        finally
        {
            // GraphicsDevice.Shared outlives this check, so its preference is cleared before the
            // shell is shut down; an IOException while deleting the folder is ignored.
            GraphicsDevice.Shared.Prefer(null);
            opened?.Dispose();
            shell.SignIn.Dispose();
            shell.Shutdown();
            Tr.Use(was);
            try { Directory.Delete(appData, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Collects each formatted message as one string for the checks to inspect; every level is
    /// enabled and scopes are not tracked.
    /// </summary>
    private sealed class RecordingLog : Microsoft.Extensions.Logging.ILogger
    {
        public List<string> Lines { get; } = new();

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => true;

        public void Log<TState>(
            Microsoft.Extensions.Logging.LogLevel logLevel,
            Microsoft.Extensions.Logging.EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) =>
            Lines.Add(formatter(state, exception));
    }
}
