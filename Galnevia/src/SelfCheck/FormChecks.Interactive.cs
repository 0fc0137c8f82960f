/*
 * Checks the sign-in, request, yield, add-by-number and SSH windows by calling their own
 * accessors, without showing them. The request window is the centre: questions made from
 * ConnectRequests go through the command-line round trip of ParseConnectRequest, ClickAllow walks
 * every click that must fail before the one that allows, and AssertQuestion applies this to each
 * kind of question in both languages. The clock is handed to the windows as a function over a
 * local variable, so moving that variable moves their countdown. Checks that switch the shared
 * language restore the one in use before in finally.
 */
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Galnevia.Client.Core;
using Galnevia.Client.Layout;
using Galnevia.Client.Native;
using Galnevia.Client.Sessions;
using Galnevia.Client.UI;
using Galnevia.Host.Runtime;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.SelfCheck;

// The interactive cases of the forms of this client: every one fills a form, realizes it and asks
// the form's own accessors.
internal static partial class FormChecks
{
    /// <summary>Empty out, fill out and submit.</summary>
    public static void SignInFormBehaviour()
    {
        using SignInForm form = new("http://example:47100", "");
        // Realized but never shown, as every form of these checks.
        Realize(form);
        Expect.True(!form.Visible, "the form was not shown");
        // No password box at all: sign-in here takes only the server.
        Expect.True(!Descendants(form).OfType<TextBox>().Any(box => box.UseSystemPasswordChar), "the window has no field for a password");

        // The last request raised by the form, or null when it raised none.
        SignInRequest? received = null;
        form.SignInRequested += (_, request) => received = request;

        // An empty address must be refused by the form itself, with no request raised.
        form.FillAndSubmit(String.Empty);
        Expect.True(received is null, "an empty form is not sent");
        // The refusal leaves a message in the status line.
        Expect.True(form.StatusText.Length > 0, "the form says what is missing");

        // The address is passed on as typed, with no scheme added by the form.
        form.FillAndSubmit("192.168.1.5:47100");
        Expect.True(received is not null && received.ServerUrl == "192.168.1.5:47100", "a good request reaches the owner");

        // While busy, nothing is sent.
        received = null;
        // Busy blocks submitting: a second sign-in must not start while one runs.
        form.SetBusy(true, "Signing in...");
        Expect.True(form.IsBusy, "busy");
        form.FillAndSubmit("192.168.1.5:47100");
        Expect.True(received is null, "nothing is sent while busy");

        // An error after busy: leaving busy and showing the server's words.
        form.SetBusy(false, null);
        form.ShowError("The server said no.");
        // The server's text is shown as it is, not wrapped in other words.
        Expect.Equal("The server said no.", form.StatusText, "an error from the server is shown");
        form.FillAndSubmit("192.168.1.5:47100");
        // After an error the form takes requests again.
        Expect.True(received is not null, "signing in works again after the error");
        // This form was given no built-in server, so it asks for one.
        Expect.True(form.AsksForServer, "a program without a server of its own asks for one");
    }

    /// <summary>
    /// The choice of the screen mode: it follows what the host offers — never a switch the PC
    /// cannot make — and hiding it puts the resolution and the scale back in sight.
    /// </summary>
    public static void OpenModeChoices()
    {
        // Three monitors here: an offer of fewer does not replace the count the person chose.
        LocalScreen[] three = [.. TwoScreens, new LocalScreen("third", new Rectangle(4480, 0, 1920, 1080), 60, false)];

        using ConnectChoicesPanel panel = new(new FakeScreens(three), new FakeCatalogues()) { Width = 820 };
        // Only the panel is realized; its choices are read from its parts.
        Realize(panel);
        // Without an offer the mode is shown as Hidden and cannot be changed.
        Expect.True(!panel.ModeChoice.Enabled && panel.ModeChoice.SelectedText == Localization.Tr.T("Hidden"),
            "the screen mode is hidden and disabled without an offer");
        Expect.Equal(Localization.Tr.T("The PC does not offer it: it is a Mac, has no monitor, runs an older Galnevia or does not allow it."),
            panel.ModeLine, "the card says why there is no choice");
        // The count starts at one even with three screens here.
        Expect.Equal(1, panel.Choices.Monitors, "the choice starts at one even with three screens");
        // Set before the Changed handler is attached, so this change is not in the count checked
        // at the end.
        panel.MonitorSlider.Value = 3;
        // Two host monitors, 1920×1080 at 60 and 1280×720 at 120, the second placed right of the
        // first; the flags after the list are both false.
        OpenModeOffer offer = new(true, [
            new Galnevia.Protocol.HostMonitor(1920, 1080, 60, 0, 0, true),
            new Galnevia.Protocol.HostMonitor(1280, 720, 120, 1920, 0, false),
        ], false, false);

        // Counts only the changes reported to the owner; offers that arrive must not add to it.
        int changed = 0;
        panel.Changed += (_, _) => changed++;

        // The offer turns the choice on and caps the slider at the PC's two monitors.
        panel.ShowOffer(offer);
        Expect.True(panel.ModeChoice.Enabled, "the screen mode can now be chosen");
        // Index 1 is Shown, stored as Captured; index 0 is Hidden.
        panel.ModeChoice.Choose(1);         // Shown
        Expect.Equal(Localization.Tr.T("Shown"), panel.ModeChoice.SelectedText, "shown is selected");
        Expect.Equal(SessionMode.Open, panel.Choices.Mode, "the choice is kept");
        // The shown screen has no resolution or scale, so those parts go out of sight.
        Expect.True(!panel.ResolutionPart.Visible && !panel.ScalePart.Visible, "resolution and scale are out of sight");
        Expect.Equal(2, panel.MonitorSlider.Maximum, "only as many as the PC offers");
        // The slider is capped at 2, but the kept count stays 3, so a later offer of more monitors
        // can give them back.
        Expect.Equal(3, panel.Choices.Monitors, "the offer does not replace the chosen count");
        // The line lists the host's monitors as the offer gave them.
        Expect.Contains(panel.MonitorsLine, "1920×1080, 1280×720", "the line says what the person gets");

        // The offer comes again and the chosen kind is still the one.
        panel.ShowOffer(offer);
        // The same offer again keeps the selected Shown.
        Expect.Equal(1, panel.ModeChoice.SelectedIndex, "refreshing the offer keeps what was chosen");

        // Losing the offer disables the choice again and shows the mode the connection
        // reverts to — what was chosen is a preference, not overwritten.
        panel.ShowOffer(OpenModeOffer.None);
        Expect.True(!panel.ModeChoice.Enabled && panel.ModeChoice.SelectedIndex == 0, "losing the offer disables the choice and shows hidden");
        Expect.Equal(SessionMode.Open, panel.Choices.Mode, "losing the offer does not overwrite what was chosen");
        // Showing Hidden brings resolution and scale back.
        Expect.True(panel.ResolutionPart.Visible && panel.ScalePart.Visible, "the hidden mode has resolution and scale");

        // A PC of another account that does not trust this client: the person works on its
        // screen in view of the person at it, with the monitors of this PC.
        panel.ShowOffer(OpenModeOffer.ForOtherAccount);
        Expect.True(!panel.ModeChoice.Enabled && panel.ModeChoice.SelectedIndex == 1, "a PC of another account without trust disables the choice and shows shown");
        Expect.Equal(Localization.Tr.T("The PC is of another account and does not trust you: you work on its screen in view of the person at it. Hidden needs its trust."),
            panel.ModeLine, "the card says why");
        // Shown again, so resolution and scale go away.
        Expect.True(!panel.ResolutionPart.Visible && !panel.ScalePart.Visible, "the shown screen has neither resolution nor scale");
        // This offer lists no host monitors, so the slider falls back to the three local ones.
        Expect.Equal(3, panel.MonitorSlider.Maximum, "without the monitors of the PC the slider goes to the monitors of this PC");
        // The line states the upper bound, counted with the plural form for three.
        Expect.Contains(panel.MonitorsLine, Localization.Tr.Count(3, "up to {0} monitor of the PC", "up to {0} monitors of the PC"), "the line says how many at most");
        Expect.Equal(SessionMode.Open, panel.Choices.Mode, "a PC of another account does not overwrite what was chosen");

        // A PC of another account that trusts this client: there the person chooses.
        panel.ShowOffer(OpenModeOffer.ForTrustedAccount);
        Expect.True(panel.ModeChoice.Enabled && panel.ModeChoice.SelectedIndex == 1, "a PC of another account that trusts this client lets the person choose");
        // The hint for the chosen mode replaces the reason line.
        Expect.Equal(OpenModeOffer.HintOf(SessionMode.Open), panel.ModeLine, "and says what the chosen mode is");
        Expect.Equal(3, panel.MonitorSlider.Maximum, "its slider goes to the monitors of this PC as well");

        // The first offer once more: index 1 is restored from the kept choice.
        panel.ShowOffer(offer);
        Expect.Equal(1, panel.ModeChoice.SelectedIndex, "the selection returns with the offer");
        // Six offers, one person's choice: only the Choose call reached the handler.
        Expect.Equal(1, changed, "only a choice by the person was told");
    }

    /// <summary>The words of the question before a connection to this PC, in both languages.</summary>
    public static void DesktopQuestionWords()
    {
        // The language in use is saved, so finally can restore it whatever fails.
        Localization.UiLanguage was = Localization.Tr.Language;
        try
        {
            // The same checks run once in each language.
            foreach (Localization.UiLanguage language in new[] { Localization.UiLanguage.English, Localization.UiLanguage.Russian })
            {
                bool russian = language == Localization.UiLanguage.Russian;
                // Switching language affects the form built next.
                Localization.Tr.Use(language);
                // Misses are cleared for each language, so the check below counts only this form.
                Localization.Tr.ForgetMisses();
                using ConnectRequestForm form = new(ParseConnectRequest(ConnectRequests[0].Ask, DateTimeOffset.UtcNow), null);
                Realize(form);
                // Control texts in Descendants order; the checks below need whole sentences, not
                // fragments.
                string[] texts = Descendants(form).Select(control => control.Text).ToArray();
                // The English caption uses a hyphen, the Russian a dash.
                Expect.Equal(russian ? "Galnevia — подключение к этому ПК" : "Galnevia - connection to this PC", form.Text, "the caption names the connection");
                Expect.True(texts.Contains(russian ? "Показать этот экран и дать управление?" : "Let them see and use this screen?"),
                    "the question says that the screen is shown and used");
                Expect.True(texts.Contains(russian
                        ? "Если разрешить, он будет видеть этот экран так же, как вы, и управлять мышью и клавиатурой вместе с вами, пока подключение не закончится. Ещё он может слышать звук этого ПК и получать то, что здесь копируют."
                        : "Allowed, they see this screen as you do and use the mouse and the keyboard together with you until the connection ends. They may also hear the sound of this PC and get what is copied here."),
                    "it says what the person at the PC shares");
                Expect.True(texts.Contains(russian
                        ? "Разрешайте, только если знаете, кто это. ПК не заблокируется: он сразу увидит этот экран как есть и всё, что вы здесь делаете. Полоса вверху экрана показывает, кто подключён, а её кнопка «Отключить» заканчивает подключение: когда вы двигаете мышь, указатель и клавиатура на несколько секунд ваши, а его мышь только показывает место на экране."
                        : "Allow it only if you know who this is. The PC does not lock: they see this screen at once, as it is, and everything you do here. The bar at the top of the screen shows who is connected, and its Disconnect ends the connection: when you move your mouse, the pointer and the keyboard are yours for a few seconds, and their mouse only shows a place on the screen."),
                    "it says that the PC does not lock, that the bar at the top ends the connection and that the mouse here takes the pointer and the keyboard");
                // Any text that had no translation fails, with the missing texts listed.
                Expect.True(Localization.Tr.Misses.Count == 0, "the question is translated: " + String.Join(" | ", Localization.Tr.Misses));
            }
        }
        finally
        {
            // The language is restored even when an expectation throws.
            Localization.Tr.Use(was);
        }
    }

    /// <summary>
    /// The request window: what it shows and the answers, what happens when nobody answers, the
    /// command line the service starts it with, and the words of the SSH and key questions.
    /// </summary>
    public static void ConnectRequestBehaviour()
    {
        // A fixed moment, so the countdown texts can be predicted exactly.
        DateTime now = new(2026, 10, 21, 12, 0, 0, DateTimeKind.Utc);
        // The window reads the clock through the closure, so each later change to now moves its
        // countdown. The question is parsed with the current now, so every window starts with the
        // full 58 seconds.
        ConnectRequestForm Ask() => new(ParseConnectRequest(ConnectRequests[0].Ask, now), () => now);

        // Each block builds and disposes its own window, so answers never carry over.
        using (ConnectRequestForm form = Ask())
        {
            Realize(form);
            Expect.True(!form.Visible, "the window was not shown");
            Expect.Contains(form.ShownText, "sasha", "it names the account");
            Expect.Contains(form.ShownText, "workstation.example", "and the PC it connects from");
            Expect.Contains(form.ShownText, "58", "and the seconds left");
            // An untouched window counts as declined, so closing it lets nobody in.
            Expect.Equal(AskAnswer.Declined, form.Answer, "closing it says no");
            // No accept button, so Enter cannot allow.
            Expect.True(form.AcceptButton is null, "Enter lets nobody in");
            // Escape is bound to Decline.
            Expect.True(ReferenceEquals(form.CancelButton, form.DeclineButton), "Escape says no");
            // The first focus goes to Decline, so a stray key press never lands on Allow.
            Expect.True(ReferenceEquals(form.FirstFocus, form.DeclineButton), "the first focus is on Decline");
            Expect.True(form.TopMost, "it is on top of the other windows");

            // 58 seconds minus 30 leaves 28.
            now = now.AddSeconds(30);
            // Tick reads the clock and redraws the text; nothing counts down without it.
            form.Tick();
            Expect.Contains(form.ShownText, "28", "it counts down");

            // The full list of refused clicks, then a real mouse click that allows.
            ClickAllow(form, ConnectRequestForm.InputDevice.Mouse);
            // Exit codes: 10 allowed, 11 declined, 12 silence.
            Expect.Equal(10, ConnectRequestForm.ExitCodeOf(form.Answer), "and says so with its exit code");
        }

        using (ConnectRequestForm form = Ask())
        {
            // Decline works even unrealized and before arming.
            form.DeclineButton.Press();
            Expect.Equal(11, ConnectRequestForm.ExitCodeOf(form.Answer), "Decline says no");
        }

        // Silence: the time runs out.
        using (ConnectRequestForm form = Ask())
        {
            // This window was built 30 s later, so its own wait runs from then: 59 s more is past
            // its 58.
            now = now.AddSeconds(59);
            form.Tick();
            // Silence is its own answer, not a decline.
            Expect.Equal(AskAnswer.NotAnswered, form.Answer, "the time ran out with no answer");
            Expect.Equal(12, ConnectRequestForm.ExitCodeOf(form.Answer), "and the exit code says so");
        }

        // The command line of the question and the time it ends at: the window may start seconds
        // late, and the time left is measured by the moment written on it.
        DateTimeOffset made = new(2026, 10, 22, 12, 0, 0, TimeSpan.Zero);
        // The arguments are made with a 56-second wait and the moment made.
        string[] arguments = ConnectAskWords.Arguments(new ConnectAsk("workstation.example", "sasha", TimeSpan.FromSeconds(56), ConnectAskKind.Desktop), made).ToArray();
        // Flags and values in a fixed order; the end moment is written in Unix milliseconds with
        // invariant digits, so the local culture cannot change it.
        Expect.Same(["--ask-connect", "--account", "sasha", "--from", "workstation.example", "--until", made.AddSeconds(56).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)], arguments,
            "the command line of the question");

        // The last argument is the end moment: read 3 s after it was made, it leaves 56 − 3 = 53
        // s.
        TimeSpan? left = ConnectAskWords.WaitUntil(arguments[^1], made.AddSeconds(3));
        Expect.Equal(TimeSpan.FromSeconds(53), left, "a window that took 3 s to start has 53 s left");
        // A moment already past gives zero, never a negative span.
        Expect.Equal(TimeSpan.Zero, ConnectAskWords.WaitUntil(arguments[^1], made.AddMinutes(2)), "a moment that has passed leaves no time");
        // An end that is not a number is no question at all: null.
        Expect.True(ConnectAskWords.WaitUntil("soon", made) is null, "a moment that is not a number is no question");
        // A code other than 10, 11 or 12, here 2, reads as Malformed.
        Expect.Equal(AskAnswer.Unavailable, ConnectAskWords.AnswerOf(2), "a code that is no answer");

        // The delay before Allow can be pressed, fixed at 1.5 s.
        Expect.Equal(TimeSpan.FromMilliseconds(1500), ConnectRequestForm.AllowAfter, "Allow arms after a second and a half");
        // The three other questions, parsed from their own arguments.
        ParsedConnectAsk sshQuestion = ParseConnectRequest(ConnectRequests[1].Ask, made);
        ParsedConnectAsk keyQuestion = ParseConnectRequest(ConnectRequests[2].Ask, made);
        ParsedConnectAsk trustQuestion = ParseConnectRequest(ConnectRequests[3].Ask, made);
        Expect.Equal(ConnectAskKind.Ssh, sshQuestion.Kind, "the arguments ask for SSH");
        Expect.Equal("tester", sshQuestion.WindowsUser, "the arguments name the account at the PC");
        // The users with marked keys, and the administrators among them, survive the arguments in
        // order.
        Expect.Same(["tester", "tester2"], sshQuestion.KeyUsers, "the arguments carry the users with marked keys");
        Expect.Same(["tester2"], sshQuestion.AdminUsers, "the arguments carry the administrators with marked keys");
        Expect.Equal(ConnectAskKind.SshKey, keyQuestion.Kind, "the arguments ask about a key");
        Expect.Equal("tester", keyQuestion.WindowsUser, "the arguments name the account that gets the key");
        Expect.Equal("ssh-ed25519", keyQuestion.KeyType, "the arguments carry the key type");
        // The fingerprint comes back exactly as written.
        Expect.Equal(ExampleFingerprint, keyQuestion.KeyFingerprint, "the arguments carry the fingerprint");
        Expect.Equal("home", keyQuestion.KeyComment, "the arguments carry the key name");
        // The account that gets the key is listed among the administrators.
        Expect.Same(["tester"], keyQuestion.AdminUsers, "the arguments say that the account getting the key is an administrator");
        Expect.Equal(ConnectAskKind.Trust, trustQuestion.Kind, "the arguments ask for trust");
        Expect.Equal("tester", trustQuestion.WindowsUser, "the arguments carry the Windows user for trust");
        Expect.Same(["tester"], trustQuestion.AdminUsers, "the arguments say that the Windows user is an administrator");

        // Every sentence of the questions, in both languages.
        Localization.UiLanguage was = Localization.Tr.Language;
        try
        {
            foreach (Localization.UiLanguage language in new[] { Localization.UiLanguage.English, Localization.UiLanguage.Russian })
            {
                bool russian = language == Localization.UiLanguage.Russian;
                Localization.Tr.Use(language);
                // Misses are cleared per language, so the check after the nested windows covers
                // only this pass.
                Localization.Tr.ForgetMisses();

                // SSH question: the users who can sign in, the administrators among them, and a
                // final note; allowed by touch.
                AssertQuestion(sshQuestion,
                    russian ? "Galnevia — SSH-подключение к этому ПК" : "Galnevia - SSH connection to this PC",
                    russian ? "Разрешить SSH-подключение?" : "Allow an SSH connection?",
                    russian ? "Со своим ключом он может войти в учётную запись Windows: tester, tester2."
                        : "With its key it can sign in to this Windows account: tester, tester2.",
                    russian ? "Среди них администраторы этого ПК: tester2. По SSH он сможет здесь всё, в том числе оставить себе доступ без вопроса."
                        : "Administrators of this PC among them: tester2. By SSH it can do anything here, and keep a way in without asking.",
                    russian ? "Через Galnevia он входит только по ключу." : "Through Galnevia it signs in with its key only.",
                    ConnectRequestForm.InputDevice.Touch);
                // Key question: key type, fingerprint and name, the administrator warning; allowed
                // by pen.
                AssertQuestion(keyQuestion,
                    russian ? "Galnevia — SSH-ключ для этого ПК" : "Galnevia - an SSH key for this PC",
                    russian ? "Привязать SSH-ключ?" : "Attach an SSH key?",
                    russian ? "Ключ: ssh-ed25519 SHA256:mY5nHwumjI1NmupI4M4P/U0NaGvq7l1BWH2aQNcBoNU, имя «home»."
                        : "Key: ssh-ed25519 SHA256:mY5nHwumjI1NmupI4M4P/U0NaGvq7l1BWH2aQNcBoNU, named \"home\".",
                    russian ? "tester — администратор этого ПК: по SSH владелец ключа сможет здесь всё, в том числе оставить себе доступ без вопроса."
                        : "tester is an administrator of this PC: by SSH its holder can do anything here, and keep a way in without asking.",
                    russian ? "Разрешайте, только если знаете, кто это." : "Allow it only if you know who this is.",
                    ConnectRequestForm.InputDevice.Pen);

                // Same question with no marked keys, so the window must say that nobody can sign
                // in.
                using (ConnectRequestForm noKey = new(sshQuestion with { KeyUsers = [], AdminUsers = [] }, null))
                {
                    Realize(noKey);
                    Expect.True(Descendants(noKey).Any(control => control.Text == (russian
                            ? "У него нет ключа на этом ПК, поэтому войти он не сможет."
                            : "It has no key on this PC, so it cannot sign in.")),
                        "SSH says when there is no key");
                    // A key with an empty name ends its sentence after the fingerprint.
                    using (ConnectRequestForm unnamed = new(keyQuestion with { KeyComment = "" }, null))
                    {
                        Realize(unnamed);
                        Expect.True(Descendants(unnamed).Any(control => control.Text == (russian
                                ? "Ключ: ssh-ed25519 SHA256:mY5nHwumjI1NmupI4M4P/U0NaGvq7l1BWH2aQNcBoNU."
                                : "Key: ssh-ed25519 SHA256:mY5nHwumjI1NmupI4M4P/U0NaGvq7l1BWH2aQNcBoNU.")),
                            "the key may have no name");
                        // The trust question gets its checks in the same language.
                        AssertTrustQuestion(trustQuestion, russian);
                        // Checked once, after all the question windows of this language were
                        // built.
                        Expect.True(Localization.Tr.Misses.Count == 0, "the questions are translated: " + String.Join(" | ", Localization.Tr.Misses));
                    }
                }
            }
        }
        finally
        {
            // Restores the language saved at the start of the block.
            Localization.Tr.Use(was);
        }
    }

    /// <summary>
    /// Answers Allow the way only a person can: the window starts disarmed, and a click before it
    /// is armed, a posted or pressed one, one with the right button, and every click that is not a
    /// hardware one lets nobody in; then a hardware click of <paramref name="device"/> allows.
    /// </summary>
    internal static void ClickAllow(ConnectRequestForm form, ConnectRequestForm.InputDevice device = ConnectRequestForm.InputDevice.Mouse)
    {
        // Allow starts disabled until its timer arms it.
        ThemedButton button = form.AllowButton;
        Expect.True(!button.Enabled, "the question starts disarmed");
        // Starts the timers, among them the one that arms Allow after 1.5 s.
        form.StartTimers();

        // A left hardware click before arming is ignored, and the answer stays declined.
        form.ClickAllow(MouseButtons.Left, ConnectRequestForm.InputDevice.Mouse, ConnectRequestForm.InputOrigin.Hardware, ConnectRequestForm.MouseFlags.None, ConnectRequestForm.MouseFlags.None, false);
        Expect.Equal(AskAnswer.Declined, form.Answer, "an early click lets nobody in");
        // The message loop runs until Allow is enabled, for at most 10 s.
        Pump.Until(() => button.Enabled, "Allow arms after a second and a half", 10000);

        // Mouse messages carry y in the high 16 bits and x in the low ones; a 100×30 button gives
        // (15 << 16) | 50, its centre.
        nint centre = button.ClientSize.Height / 2 << 16 | button.ClientSize.Width / 2;

        // A mouse click through the window's own message queue is no click of a person.
        bool released = false;
        button.MouseUp += (_, e) => released = e.Button == MouseButtons.Left;
        // Press and release posted to the button's own queue, the press with the left button
        // marked down.
        Expect.True(NativeMethods.PostMessage(button.Handle, 0x0201, 1, centre), "the press is posted to Allow");
        Expect.True(NativeMethods.PostMessage(button.Handle, 0x0202, 0, centre), "the release is posted to Allow");
        // The loop runs until the release arrives, so the form had its chance to treat it as a
        // click.
        Pump.Until(() => released, "Allow receives the posted mouse messages", 10000);
        // The posted pair must not count as a person's click.
        Expect.Equal(AskAnswer.Declined, form.Answer, "a posted click lets nobody in");

        // A button press that did not come with a mouse click lets nobody in.
        button.PerformClick();
        button.Press();
        Expect.Equal(AskAnswer.Declined, form.Answer, "a button pressed without a mouse click lets nobody in");

        // A hardware click with the right button is refused.
        form.ClickAllow(MouseButtons.Right, ConnectRequestForm.InputDevice.Mouse, ConnectRequestForm.InputOrigin.Hardware, ConnectRequestForm.MouseFlags.None, ConnectRequestForm.MouseFlags.None, false);
        Expect.Equal(AskAnswer.Declined, form.Answer, "the right button lets nobody in");

        // Each case checks the static policy and the window with the same input: injected flags on
        // press or release, null for an event never observed, any origin but hardware, and the
        // keyboard.
        Click(ConnectRequestForm.InputDevice.Mouse, ConnectRequestForm.InputOrigin.Hardware, ConnectRequestForm.MouseFlags.Injected, ConnectRequestForm.MouseFlags.None, AskAnswer.Declined, "an injected press lets nobody in");
        Click(ConnectRequestForm.InputDevice.Mouse, ConnectRequestForm.InputOrigin.Hardware, ConnectRequestForm.MouseFlags.None, ConnectRequestForm.MouseFlags.Injected, AskAnswer.Declined, "an injected release lets nobody in");
        Click(ConnectRequestForm.InputDevice.Mouse, ConnectRequestForm.InputOrigin.Hardware, ConnectRequestForm.MouseFlags.LowerIntegrityInjected, ConnectRequestForm.MouseFlags.None, AskAnswer.Declined, "a press injected from lower integrity lets nobody in");
        Click(ConnectRequestForm.InputDevice.Touchpad, ConnectRequestForm.InputOrigin.Hardware, ConnectRequestForm.MouseFlags.None, ConnectRequestForm.MouseFlags.LowerIntegrityInjected, AskAnswer.Declined, "a touchpad release injected from lower integrity lets nobody in");
        Click(ConnectRequestForm.InputDevice.Mouse, ConnectRequestForm.InputOrigin.Hardware, null, ConnectRequestForm.MouseFlags.None, AskAnswer.Declined, "an unobserved press lets nobody in");
        Click(ConnectRequestForm.InputDevice.Touchpad, ConnectRequestForm.InputOrigin.Hardware, ConnectRequestForm.MouseFlags.None, null, AskAnswer.Declined, "an unobserved touchpad release lets nobody in");
        Click(ConnectRequestForm.InputDevice.Mouse, ConnectRequestForm.InputOrigin.Injected, ConnectRequestForm.MouseFlags.None, ConnectRequestForm.MouseFlags.None, AskAnswer.Declined, "an injected origin lets nobody in");
        Click(ConnectRequestForm.InputDevice.Mouse, ConnectRequestForm.InputOrigin.System, ConnectRequestForm.MouseFlags.None, ConnectRequestForm.MouseFlags.None, AskAnswer.Declined, "a system origin lets nobody in");
        Click(ConnectRequestForm.InputDevice.Mouse, ConnectRequestForm.InputOrigin.Unavailable, ConnectRequestForm.MouseFlags.None, ConnectRequestForm.MouseFlags.None, AskAnswer.Declined, "an unavailable origin lets nobody in");
        Click(ConnectRequestForm.InputDevice.Touch, ConnectRequestForm.InputOrigin.Injected, null, null, AskAnswer.Declined, "an injected touch lets nobody in");
        Click(ConnectRequestForm.InputDevice.Keyboard, ConnectRequestForm.InputOrigin.Hardware, ConnectRequestForm.MouseFlags.None, ConnectRequestForm.MouseFlags.None, AskAnswer.Declined, "the keyboard lets nobody in");

        // And the click that is one: the left button, from the hardware — a touch or a pen has no
        // flags of the mouse.
        ConnectRequestForm.MouseFlags? noFlags = device == ConnectRequestForm.InputDevice.Mouse ? ConnectRequestForm.MouseFlags.None : null;
        // The only allowing case, and it must set the answer to Allowed.
        Click(device, ConnectRequestForm.InputOrigin.Hardware, noFlags, noFlags, AskAnswer.Allowed, $"a hardware {device} click allows the action");

        // The touchpad follows the mouse rule: hardware origin and clean flags allow it.
        Expect.True(ConnectRequestForm.AllowsClick(ConnectRequestForm.InputDevice.Touchpad, ConnectRequestForm.InputOrigin.Hardware, ConnectRequestForm.MouseFlags.None, ConnectRequestForm.MouseFlags.None), "the touchpad uses the same policy as the mouse");

        // Local helper: the static rule and the window must agree on the same input.
        void Click(ConnectRequestForm.InputDevice deviceType, ConnectRequestForm.InputOrigin origin, ConnectRequestForm.MouseFlags? down, ConnectRequestForm.MouseFlags? up, AskAnswer answer, string what)
        {
            // The policy alone says whether this input may allow.
            Expect.Equal(answer == AskAnswer.Allowed, ConnectRequestForm.AllowsClick(deviceType, origin, down, up), what);
            // The same input goes to the window, always with the left button.
            form.ClickAllow(MouseButtons.Left, deviceType, origin, down, up, false);
            Expect.Equal(answer, form.Answer, what + " in the window");
        }
    }

    /// <summary>
    /// The question about trust for the account that asks, in English or Russian; allowed by the
    /// mouse.
    /// </summary>
    internal static void AssertTrustQuestion(ParsedConnectAsk ask, bool russian) =>
        AssertQuestion(ask,
            russian ? "Galnevia — доверие для этого ПК" : "Galnevia - trust for this PC",
            russian ? "Доверять этой учётной записи?" : "Trust this account?",
            russian ? $"С доверием {ask.Account} сможет подключаться к этому ПК без этого вопроса, скрыто от человека у него."
                : $"Trusted, {ask.Account} can connect to this PC without this question, hidden from the person at it.",
            russian ? $"{ask.WindowsUser} — администратор этого ПК: тот, кому здесь доверяют, сможет на нём всё."
                : $"{ask.WindowsUser} is an administrator of this PC: what is trusted here can do anything on it.",
            russian ? "Разрешайте, только если знаете, кто это." : "Allow it only if you know who this is.",
            ConnectRequestForm.InputDevice.Mouse);

    /// <summary>
    /// One question of the service: its caption and its sentences, the warning before the note
    /// about signing in, and the three answers.
    /// </summary>
    internal static void AssertQuestion(ParsedConnectAsk ask, string caption, string title, string detail, string adminWarning, string noteEnd, ConnectRequestForm.InputDevice device)
    {
        // A fixed clock; the local Ask reads it by closure.
        DateTime clock = new(2026, 10, 22, 12, 0, 0, DateTimeKind.Utc);
        ConnectRequestForm Ask() => new(ask, () => clock);

        // Three windows of the same question: allowed, declined and left to run out.
        using (ConnectRequestForm form = Ask())
        {
            Realize(form);
            Expect.Equal(caption, form.Text, "the caption names the purpose");
            string[] texts = Descendants(form).Select(control => control.Text).ToArray();
            Expect.True(texts.Contains(title), "the question names the action");
            Expect.True(texts.Contains(detail), "the question describes the key");
            // Index of the warning among the texts in Descendants order.
            int warning = Array.IndexOf(texts, adminWarning);
            Expect.True(warning >= 0, "the question says what an administrator lets the client do");
            // The first text ending in the note must come after the warning, so a person reads the
            // risk before the note.
            Expect.True(Array.FindIndex(texts, line => line.EndsWith(noteEnd, StringComparison.Ordinal)) > warning,
                "the warning comes before the note about signing in");
            // A hardware click from the given device allows.
            ClickAllow(form, device);
            Expect.Equal(10, ConnectRequestForm.ExitCodeOf(form.Answer), "a click allows this action");
        }
        using (ConnectRequestForm form = Ask())
        {
            form.DeclineButton.Press();
            Expect.Equal(11, ConnectRequestForm.ExitCodeOf(form.Answer), "the action can be declined");
        }
        using (ConnectRequestForm form = Ask())
        {
            // Moving the clock by the full wait reaches the end exactly, and that already counts
            // as silence.
            clock += ask.Wait;
            form.Tick();
            Expect.Equal(12, ConnectRequestForm.ExitCodeOf(form.Answer), "silence lets nobody in");
        }
    }

    /// <summary>
    /// The window that asks whether to give the PC up to another person: counting down, armed
    /// before it answers, and the PC goes when nobody answers.
    /// </summary>
    public static void YieldBehaviour()
    {
        // A fixed moment; the local Ask gives each window a 10 s wait read through it.
        DateTime now = new(2026, 10, 22, 12, 0, 0, DateTimeKind.Utc);
        YieldForm Ask() => new(TimeSpan.FromSeconds(10), () => now);

        using (YieldForm form = Ask())
        {
            // Every Answered event is recorded, so a second answer would show.
            List<YieldAnswer> answers = [];
            form.Answered += (_, answer) => answers.Add(answer);
            Realize(form);
            Expect.True(!form.Visible, "the window was not shown");
            Expect.Contains(form.ShownText, "Another person", "it says that somebody else wants the PC");
            Expect.Contains(form.ShownText, "10", "and the seconds left");
            // No default buttons: neither key can answer for the person.
            Expect.True(form.AcceptButton is null && form.CancelButton is null, "neither Enter nor Escape answers it");
            // No tab stops, so keyboard focus never rests on an answer.
            Expect.True(!form.GiveUpButton.TabStop && !form.KeepButton.TabStop, "no button takes the keyboard");
            Expect.True(form.TopMost, "it is on top of the windows of the session");

            // 10 s minus 4 leaves 6 to show.
            now = now.AddSeconds(4);
            form.Tick();
            Expect.Contains(form.ShownText, "6", "it counts down");

            // Before Arm a press is ignored and raises nothing.
            form.GiveUpButton.Press();
            Expect.True(answers.Count == 0 && form.Answer == YieldAnswer.Unanswered, "a click before it is armed answers nothing");
            // Armed, the first press answers; the second finds the form answered and adds nothing,
            // so the list reads just GiveUp.
            form.Arm();
            form.GiveUpButton.Press();
            form.KeepButton.Press();
            Expect.Equal("GiveUp", String.Join(",", answers), "Give it up says so, once");
        }

        using (YieldForm form = Ask())
        {
            form.Arm();
            form.KeepButton.Press();
            Expect.Equal(YieldAnswer.Keep, form.Answer, "Keep it keeps the PC");
        }

        using (YieldForm form = Ask())
        {
            // 11 s is past the 10 s wait: the answer stays None and the PC goes to the other
            // person.
            now = now.AddSeconds(11);
            form.Tick();
            Expect.Equal(YieldAnswer.Unanswered, form.Answer, "the time ran out with no answer: the PC goes to the other one");
        }
    }

    /// <summary>Adding a PC by its number: what a number is, what the adder says, and the name.</summary>
    public static void AddByNumberBehaviour()
    {
        // What the fake adder received, to check how the form cleans its input.
        string? asked = null;
        string? named = null;
        using (AddByNumberForm form = new((number, name) =>
        {
            asked = number;
            named = name;
            // The fake adder refuses 100000001 with the server's message; any other number is
            // accepted, null meaning no error.
            return Task.FromResult(number == "100000001" ? Localization.Tr.T("No PC has this number.") : null);
        }, "", ""))
        {
            Realize(form);
            Expect.True(!form.Visible, "the window was not shown");

            // Five digits are no number: the form answers with an example of the grouped format
            // and does not call the adder.
            form.Fill("12345", String.Empty);
            Wait(form.SubmitAsync());
            Expect.Contains(form.ErrorText, "482 913 657", "a number that is not one is answered with what a number looks like");
            Expect.True(asked is null, "and nothing is asked");

            // Spaces are removed first, so this becomes 100000001 and reaches the adder, which
            // refuses it.
            form.Fill("100 000 001", String.Empty);
            Wait(form.SubmitAsync());
            Expect.Contains(form.ErrorText, "No PC has this number", "what the adder says is shown");
            // A refused number leaves Added null and the window open.
            Expect.True(form.Added is null, "and the window stays");

            // Dashes and spaces go, leaving nine digits 482913658; the name is trimmed of the
            // spaces around it.
            form.Fill("482-913 658", "  Ноутбук Саши ");
            Wait(form.SubmitAsync());
            Expect.Equal("482913658", asked, "the number goes as nine digits");
            Expect.Equal("Ноутбук Саши", named, "the name without the spaces around it");
            Expect.Equal("482913658", form.Added, "the PC is added");

            // A conflict carrying the server's own text is shown in those words.
            Expect.Equal("This PC is one of your devices already.",
                ClientShell.AddPcFailure(new GalneviaApiException("Adding the PC failed: 409", HttpStatusCode.Conflict, null, "This PC is one of your devices already.")),
                "a PC of the account is said in the words of the server");
            // Too many requests gets the client's own text.
            Expect.Contains(ClientShell.AddPcFailure(new GalneviaApiException("Adding the PC failed: 429", HttpStatusCode.TooManyRequests, null, null)),
                "Too many", "too many at once");
            // Not found means a server that keeps no such list, whatever text came with it.
            Expect.Contains(ClientShell.AddPcFailure(new GalneviaApiException("Adding the PC failed: 404", HttpStatusCode.NotFound, null, "Not Found")),
                "does not keep", "a server older than the list");
        }

        // The message loop runs until the submit ends, for at most 5 s; GetResult then throws
        // anything the task threw, instead of hiding it.
        void Wait(Task task)
        {
            Pump.Until(() => task.IsCompleted, "the window to add the PC", 5000);
            task.GetAwaiter().GetResult();
        }
    }

    /// <summary>The SSH window against a server that is not there: it says so and shows no command.</summary>
    public static void SshWindowBehaviour()
    {
        // A new, empty state folder, so the identity is created there and deleted afterwards.
        string stateDirectory = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-ssh-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stateDirectory);
        try
        {
            using ClientIdentity identity = ClientIdentity.Open(stateDirectory);
            using SshTunnelForm form = new("Office PC");
            Realize(form);
            Expect.True(!form.Visible, "the window was not shown");
            Expect.Equal("Linking...", form.StatusText, "the window says what it does first");
            Expect.Equal(String.Empty, form.CommandText, "no command before the link");
            Expect.True(!form.CopyEnabled, "nothing to copy yet");

            // Loopback port 1 has no server, so the link fails quickly; the token and identity are
            // real objects that never get used in a session.
            Task run = form.RunAsync(new SshTunnelRequest(new Uri("http://127.0.0.1:1"), new StaticAccessTokenProvider("token"), identity,
                "self-check", "id-office", "Office PC", null, null, 2222, null, false, null, null));
            // The loop is pumped because the form updates its controls on the UI thread.
            Pump.Until(() => run.IsCompleted, "the link to a server that is not there to end", 10000);
            // The link ends with no command shown and nothing to copy.
            Expect.True(form.Ended, "the link is over");
            Expect.Contains(form.StatusText, "No SSH link", "the window says that there is no link");
            Expect.Equal(String.Empty, form.CommandText, "and shows no command");
            Expect.True(!form.CopyEnabled, "and nothing to copy");
        }
        finally
        {
            // A folder that cannot be deleted is left behind without failing the check.
            try { Directory.Delete(stateDirectory, recursive: true); }
            catch (IOException) { }
        }
    }
}
