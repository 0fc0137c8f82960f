/*
 * Runs the client's real windows as checks without ever showing them. Each check builds a window
 * from a factory, forces its native handles with Realize, and walks every nested control with
 * Descendants before reading texts, colours and states. EveryWindow is the single list of builders
 * that the dark-look and Russian checks share: the fixed windows, one request window per entry of
 * ConnectRequests, and the settings on each page. The Russian check switches the shared translator
 * to Russian and always switches it back to English. SettingsAreKept drives one settings view and
 * then the device window that hosts a kept settings view.
 */
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Galnevia.Client.Layout;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;
using Galnevia.Host.Runtime;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// Checks that the real forms of the client are built, by hand and without being shown, and
/// behave: what each window says, what its buttons do for what was chosen, and what the
/// settings keep.
/// </summary>
internal static partial class FormChecks
{
    /// <summary>Two monitors of this PC, as the windows under test see them.</summary>
    public static readonly LocalScreen[] TwoScreens =
    [
        // The main monitor first, as Windows lists them.
        new LocalScreen(@"\\.\DISPLAY1", new Rectangle(0, 0, 2560, 1440), 144, true),
        new LocalScreen(@"\\.\DISPLAY2", new Rectangle(2560, 0, 1920, 1080), 60, false),
    ];

    /// <summary>The question of every purpose, as the service writes it.</summary>
    internal static IReadOnlyList<(string Name, ConnectAsk Ask)> ConnectRequests { get; } =
    [
        ("connection-request", new ConnectAsk("workstation.example", "sasha", TimeSpan.FromSeconds(58), ConnectAskKind.Desktop)),
        ("connection-request-ssh", new ConnectAsk("workstation.example", "sasha", TimeSpan.FromSeconds(58), ConnectAskKind.Ssh,
            "tester", "", "", "", ["tester", "tester2"], ["tester2"])),
        ("connection-request-ssh-key", new ConnectAsk("workstation.example", "sasha", TimeSpan.FromSeconds(58), ConnectAskKind.SshKey,
            "tester", "ssh-ed25519", "SHA256:mY5nHwumjI1NmupI4M4P/U0NaGvq7l1BWH2aQNcBoNU", "home",
            null, ["tester"])),
        ("connection-request-trust", new ConnectAsk("workstation.example", "sasha", TimeSpan.FromSeconds(58), ConnectAskKind.Trust,
            "tester", "", "", "", null, ["tester"])),
    ];

    /// <summary>
    /// The same fingerprint text as the key question in ConnectRequests; the key checks compare the
    /// sentences they expect against it.
    /// </summary>
    private const string ExampleFingerprint = "SHA256:mY5nHwumjI1NmupI4M4P/U0NaGvq7l1BWH2aQNcBoNU";

    /// <summary>
    /// Sends a question through the same command line the service uses: Arguments writes it as
    /// words with the end moment measured from now, and Parse reads those words back. A null from
    /// Parse throws here, so a question that does not survive the trip fails loudly instead of
    /// building a window from nothing.
    /// </summary>
    internal static ParsedConnectAsk ParseConnectRequest(ConnectAsk ask, DateTimeOffset now)
    {
        // The wait of the question becomes an absolute end moment here, so a window parsed later
        // has less time left.
        var arguments = ConnectAskWords.Arguments(ask, now);
        // Parse gets the same now, so a question just written still has its full wait.
        return ConnectAskWords.Parse(arguments, now)
            ?? throw new InvalidOperationException("The arguments make no question.");
    }

    /// <summary>
    /// Every window of this client, built the way the shell builds it, every question the
    /// service may ask, and the settings on each of their pages.
    /// </summary>
    internal static IEnumerable<(string Name, Func<Form> Build)> EveryWindow()
    {
        // Builders rather than built forms, so each check makes fresh windows and disposes them
        // itself; no form is shared between checks.
        List<(string, Func<Form>)> forms =
        [
            ("sign-in", () => new SignInForm(String.Empty, "https://galnevia.example")),
            ("device list", () => new DeviceListForm("alice", new FakeScreens(TwoScreens), null)),
            ("connecting", () => new ConnectingForm("Office PC")),
            ("setup", () => new SetupForm("Office PC", remove: false)),
            ("update", () => new UpdateForm("0.1.1-dev.33")),
            ("SSH", () => new SshTunnelForm("Office PC")),
            ("give the PC up", () => new YieldForm(TimeSpan.FromSeconds(10), null)),
            ("add a PC", () => new AddByNumberForm(null, String.Empty, String.Empty)),
            ("name a PC", () => new PcNameForm(new DeviceRow("a", "Office PC", true, null, false, null, null, false, null, "Office PC", "windows-x64"), null)),
            ("Windows login", () => new WindowsLoginForm(null, null)),
            ("SSH key", () => new SshKeyForm(null, null)),
            ("splash", () => new SplashForm(SplashTexts.Starting, SplashTexts.OneMoment)),
        ];
        // Every question: the service writes its own, the client builds its window from it.
        foreach ((string name, ConnectAsk ask) in ConnectRequests)
        {
            // The foreach variable is new on each pass, so each lambda keeps its own question.
            // Parsing happens when the window is built, so its countdown starts at that moment.
            forms.Add((name, () => new ConnectRequestForm(ParseConnectRequest(ask, DateTimeOffset.UtcNow), null)));
        }
        // The settings on all their pages.
        foreach ((SettingsPage page, _) in SettingsNav.Pages)
        {
            // Each settings page gets its own builder over the captured page, filled with made-up
            // data.
            forms.Add(("settings, " + page, () => Snapshots.MadeUpSettings(page)));
        }
        // A list, so the caller can enumerate it more than once; each enumeration builds nothing
        // until Build is called.
        return forms;
    }

    /// <summary>Every window of the client is dark, and all the text on it stands out.</summary>
    public static void EveryWindowIsDark()
    {
        // The colours text has in the light look: a control left as it was made keeps one of them.
        Color[] whiteTexts = [SystemColors.ControlText, SystemColors.GrayText, SystemColors.WindowText, Color.Black, Color.Firebrick];

        // Each window is built and realized anew and disposed at the end of its pass, whatever
        // fails inside.
        foreach ((string name, Func<Form> build) in EveryWindow())
        {
            using Form form = build();
            // Realize forces the handles, so colours set while a handle is created are in place
            // before they are read.
            Realize(form);
            // GetBrightness is the HSL lightness, (max + min) / 2 of the channels: a background of
            // 32,32,32 gives about 0.125 and passes, while a light-look 240 grey gives about 0.94.
            Expect.True(form.BackColor.GetBrightness() < 0.25f, $"{name}: the window is dark");

            foreach (Control control in Descendants(form))
            {
                // Type and text name the failing control, because several controls may carry the
                // same text.
                string where = $"{name}: {control.GetType().Name} \"{control.Text}\"";
                // Compared by ARGB, because a system colour is a known colour and Color equality
                // also compares the name, so a plain colour with the same channels would not count
                // as equal.
                Expect.True(whiteTexts.All(colour => colour.ToArgb() != control.ForeColor.ToArgb()), $"{where} has no text of the light look");
                // Editable and list boxes paint their own background, so each must be dark too;
                // 0.3 leaves a little more room than the 0.25 of the window.
                if (control is TextBoxBase or ComboBox or ListBox or NumericUpDown)
                {
                    Expect.True(control.BackColor.GetBrightness() < 0.3f, $"{where} is a dark box");
                }
                // A button that is not flat is drawn by the colours of the operating system, and
                // every one of these has to be painted by the client.
                if (control is Button button and not IThemed)
                {
                    // Only plain buttons are held to flat style; a button implementing IThemed is
                    // left to its own painting.
                    Expect.Equal(FlatStyle.Flat, button.FlatStyle, $"{where} is a flat button");
                }
            }
        }
    }

    /// <summary>
    /// With Russian chosen, every window of the client says its words in Russian: a text with no
    /// translation, or a control with English words in it, is a failure.
    /// </summary>
    /// <remarks>
    /// The names the made-up data gives to PCs, users and graphics cards, and addresses, are no
    /// words of the look: they are passed over.
    /// </remarks>
    public static void EveryWindowSpeaksRussian()
    {
        // A new folder for each run, so the snapshots written here never meet those of another
        // run.
        string appData = Path.Combine(Path.GetTempPath(), "galnevia-russian-" + Guid.NewGuid().ToString("N"));
        // Two Latin words in a row stand for English in running text; the names of the made-up
        // data are taken out first.
        Regex word = new("[A-Za-z]{3,}[ ,.:]+[A-Za-z]{3,}");
        // Order matters: "tester2" is removed before "tester", otherwise removing "tester" first
        // would leave a stray "2".
        string[] ownNames = ["Office PC", "Lab VM", "Basement PC", "Spare laptop", "Study PC",
            "This PC", "Program Files", "tester2", "tester", "NVIDIA GeForce RTX 2050", "Intel(R) UHD Graphics"];

        Regex address = new(@"\w+://\S+");
        List<string> english = [];
        // Russian is in use for everything that is built below, the snapshots included.
        Localization.Tr.Use(Localization.UiLanguage.Russian);
        // The misses are cleared first, so only texts asked for in this run are counted.
        Localization.Tr.ForgetMisses();
        try
        {
            // The snapshots are written while Russian is in use, with their log thrown away; the
            // folder is deleted in finally.
            Snapshots.Write(appData, TextWriter.Null);
            foreach ((string name, Func<Form> build) in EveryWindow())
            {
                using Form form = build();
                Realize(form);
                // The form itself is prepended, so its caption is checked along with the controls.
                foreach (Control control in Descendants(form).Prepend(form))
                {
                    string rest = ownNames.Aggregate(address.Replace(control.Text, String.Empty), (rest, made) => rest.Replace(made, String.Empty, StringComparison.Ordinal));
                    // The full, unstripped text is recorded, so a failure shows what the control
                    // really says.
                    if (word.IsMatch(rest))
                    {
                        english.Add($"{name}: {control.GetType().Name} \"{control.Text}\"");
                    }
                }
            }
        }
        finally
        {
            // English is always put back, whatever the language was before, even when a window
            // throws.
            Localization.Tr.Use(Localization.UiLanguage.English);
            // Failing to delete the temporary folder is ignored, so a file still held open cannot
            // turn a passing check into a failure.
            try { Directory.Delete(appData, recursive: true); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
        // The misses are read after the language has been put back; they were cleared before the
        // run, so they hold only this run's texts.
        IReadOnlyCollection<string> left = Localization.Tr.Misses;
        // At most 30 of the misses go into the message, so a large failure stays readable.
        Expect.True(left.Count == 0, $"{left.Count} texts have no Russian: " + String.Join(" | ", left.Take(30)));
        Expect.True(english.Count == 0, $"{english.Count} controls say English: " + String.Join(" | ", english.Take(30)));
    }

    /// <summary>The settings are what was picked, and they fill the window of the devices.</summary>
    public static void SettingsAreKept()
    {
        // English is set explicitly, so the view starts with no restart offered; the language
        // check below relies on that.
        ClientSettings settings = new() { Language = "en" };
        // Only the account, version, device catalogues and the two made-up screens are given; the
        // remaining services stay null.
        SettingsContext context = new(
            "alice",
            "0.1.1-dev.1",
            new FakeCatalogues(),
            new FakeScreens(TwoScreens),
            null,
            null,
            null,
            null,
            null,
            null);

        using SettingsView view = new(settings, context, SettingsPage.Connection);
        // Every Changed event is counted, to show that each edit below is reported.
        int changes = 0;
        // The handler is attached before Realize, so changes made while the view settles are
        // counted too.
        view.Changed += (_, _) => changes++;
        Realize(view);

        // The page asked for in the constructor is the open one.
        Expect.Equal(SettingsPage.Connection, view.Page, "the settings open at the connection");

        ((CheckBox)view.Find("Share the clipboard")!).Checked = false;

        // The monitors are chosen with the slider, which goes from one to the ones of this PC —
        // the self-check's two.
        StepSlider slider = Descendants(view).OfType<StepSlider>().Single();
        // The slider's range follows the monitors of this PC: two made-up screens give 1 to 2,
        // starting at 1.
        Expect.True(slider is not null && slider.Minimum == 1 && slider.Maximum == 2 && slider.Value == 1 && slider.Enabled,
            "the monitors go from one to the two of this PC, one at first");
        // Moving to 2 and back to 1 makes two changes; with the clipboard box that makes the three
        // that changes must reach.
        slider!.Value = 2;
        slider.Value = 1;
        // Moving the slider must not bring back the clipboard switch that was just turned off.
        Expect.True(!settings.ShareClipboard, "the clipboard is kept off");

        // There is no way to turn the relay on.
        Expect.True(view.Find("Always use the relay") is null, "there is no switch for the relay");
        // After the move back, the kept count is 1 again.
        Expect.Equal(1, settings.Connect.Monitors, "one monitor is kept");
        slider.Value = 2;
        // The right end is kept as the number 2, not as a special value that means all monitors.
        Expect.Equal(2, settings.Connect.Monitors, "the right end is kept as an explicit count");
        // At least, because the language and slider steps may report more than once.
        Expect.True(changes >= 3, "every change is told, " + changes);

        // The language of the program, and the restart that applying it asks: the windows speak
        // English, so there is nothing to restart for; Russian does ask, and choosing English
        // again takes the question back.
        Expect.True(!view.RestartOffered, "no restart for the language the windows speak");
        ((RadioButton)view.Find("Русский")!).Checked = true;
        // Checking the radio button writes the language code at once; no Apply step is needed.
        Expect.Equal("ru", settings.Language, "the language is kept");
        // A restart is offered only when the chosen language differs from the one the windows
        // speak.
        Expect.True(view.RestartOffered, "a restart is offered for Russian");
        ((RadioButton)view.Find("English")!).Checked = true;
        // Choosing English again takes the offer back, because the windows already speak English.
        Expect.True(!view.RestartOffered, "and not for English again");

        // A page opens at its top every time.
        view.Open(SettingsPage.About);
        // Open switches pages and updates Page.
        Expect.Equal(SettingsPage.About, view.Page, "a page opens");
        view.Open(SettingsPage.Connection);
        // PageTop is the top of the scrolled content, so scrolling 400 down makes it negative.
        view.ScrollPageTo(400);
        // The reached offset is shown in the message, in case the page is too short to scroll.
        Expect.True(view.PageTop < 0, "the page was scrolled down, " + view.PageTop);

        // Going to another page and back must reset the scroll.
        view.Open(SettingsPage.Language);
        view.Open(SettingsPage.Connection);
        // Positive, not zero: back at its top, the page content sits below a margin.
        Expect.True(view.PageTop > 0, "it opens at the top again, " + view.PageTop);

        // Created without using, because the view shown inside it is also disposed through it in
        // finally.
        DeviceListForm form = new("alice", null, null);
        try
        {
            Realize(form);
            // A separate settings object, so the changes below can be told apart from those of the
            // first view.
            ClientSettings connected = new();

            // The time to build and insert the view is only measured, and goes into the notes.
            Stopwatch made = Stopwatch.StartNew();
            SettingsView shown = new(connected, context, SettingsPage.Connection);
            // The view is placed in the device window beside the tab column.
            form.ShowSettings(shown);
            made.Stop();
            // The window holds this very view and is its parent.
            Expect.True(ReferenceEquals(form.SettingsView, shown) && ReferenceEquals(shown.Parent, form),
                "the settings are in the window of the devices");
            // The view covers the client area right of the tabs: Left > 0 leaves the tab column,
            // and it ends at the right and bottom edges.
            Expect.True(shown.Left > 0 && shown.Right == form.ClientSize.Width && shown.Height == form.ClientSize.Height,
                "over all of it but the column of tabs");
            // Showing the settings also makes their tab the open one.
            Expect.True(ReferenceEquals(form.OpenTab, form.SettingsTab) && form.SettingsTab.Active
                && !form.DevicesTab.Active, "the tab of the settings is the open one");
            // Pressing the tab of the open page keeps the same view.
            form.SettingsTab.Press();
            Expect.True(ReferenceEquals(form.SettingsView, shown), "the tab of the settings again leaves them open");
            // The devices tab hides the view without disposing it; KeptSettings holds it for
            // later.
            form.DevicesTab.Press();
            Expect.True(form.SettingsView is null, "the tab of the devices brings the list back");
            Expect.True(ReferenceEquals(form.OpenTab, form.DevicesTab), "and is the open tab again");
            // The hidden view is kept alive, so showing the settings again can reuse it.
            Expect.True(ReferenceEquals(form.KeptSettings, shown) && !shown.IsDisposed,
                "the settings are kept for the next time");

            // A change made to the settings while the view is hidden.
            connected.Connect.Monitors = 2;
            // A second view built on purpose, to see the window prefer the kept one.
            SettingsView again = new(new ClientSettings(), context, SettingsPage.Connection);
            Stopwatch reopened = Stopwatch.StartNew();
            // With a view kept, ShowSettings puts the kept one back and disposes the new one, as
            // the next check shows.
            form.ShowSettings(again);
            // Measures the reopening alone, to compare it with building the view.
            reopened.Stop();

            // The measurements are notes beside the self-check's result, not a failure.
            Notes.Add($"the settings: made in {made.ElapsedMilliseconds} ms, opened again in {reopened.Elapsed.TotalMilliseconds:0.0} ms");

            // What was chosen while the settings were hidden is on the kept form.
            Expect.True(again.IsDisposed && ReferenceEquals(form.SettingsView, shown),
                "the kept settings open again");
            // The kept view shows the two monitors set while it was hidden, so it reads the
            // settings again when shown.
            Expect.Equal(2, shown.MonitorSlider.Value, "with what changed while they were hidden");
            // Leaving with Esc brings the list back.
            shown.CloseSettings();
            Expect.True(form.SettingsView is null && ReferenceEquals(form.OpenTab, form.DevicesTab),
                "leaving the settings (Esc) brings the list back too");
        }
        finally
        {
            // The window is disposed even when a check above throws, taking the kept view with it.
            form.Dispose();
        }
    }

    /// <summary>Every control under <paramref name="parent"/>, the nested ones too.</summary>
    internal static IEnumerable<Control> Descendants(Control parent)
    {
        // Depth-first and in order: each child comes right before its own children, so a caption
        // comes before the controls below it.
        foreach (Control child in parent.Controls)
        {
            yield return child;
            // Each level starts its own lazy enumeration, so a deep tree costs depth, not size, in
            // pending iterators.
            foreach (Control descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>Creates the window handles of a control and of all it holds, without showing it.</summary>
    private static void Realize(Control root)
    {
        // Reading Handle creates the native window without showing it; Visible stays false, which
        // several checks test.
        _ = root.Handle;
        // Every child is walked as well, so each nested control gets its own handle.
        foreach (Control child in root.Controls)
        {
            Realize(child);
        }
    }
}
