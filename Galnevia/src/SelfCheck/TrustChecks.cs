/*
 * Self-checks that drive the trust screens under the Russian interface and fail through Expect
 * when a text, button or state differs. Each public check runs inside InRussian, which switches Tr
 * to Russian, clears recorded translation misses, and afterwards demands that no line lacked a
 * Russian version. The card check feeds DeviceListForm a trust lookup over a captured variable
 * that it changes between ShowTrust calls. The request check runs TrustRequestForm through
 * TrustRequestController with a reply the check completes by hand. The accounts check loads
 * TrustedAccountsForm from the scripted Link over the Entries data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Galnevia.Client.Core;
using Galnevia.Client.Localization;
using Galnevia.Client.Sessions;
using Galnevia.Client.UI;
using Galnevia.Protocol.Session;
namespace Galnevia.Client.SelfCheck;

internal static class TrustChecks
{
    // A number the fake catalogues have a Windows PC for.
    internal const string Number = "482913657";

    /// <summary>
    /// PC name passed to every trust form; the expected titles, outcomes and questions all contain
    /// it.
    /// </summary>
    internal const string Pc = "Офисный ПК";

    /// A device list: "trust this device" is offered only on an online Windows
    /// PC reached by its number that does not trust us yet, and
    /// "Доверие…" — the trust list — only on one of own devices.
    public static void CardsInRussian()
        => InRussian(() =>
        {
            var form = new DeviceListForm(
                "alice", new FakeScreens(FormChecks.TwoScreens), FormChecks.MadeUpCatalogues());
            try
            {
                // The lookup reads this captured variable on each call, so assigning it later
                // changes the answer without replacing the lookup; it answers null for every id
                // but Number.
                bool? trusted = null;
                form.UseTrust(number => number == Number ? trusted : null);
                // Each row besides Number differs from it in one way named in the Ask calls below:
                // owned, this PC, not Windows, or offline. The last two rows are reached by number
                // but are a Mac and an offline PC.
                form.SetDevices(
                [
                    new DeviceRow("own", Pc, true, null, false, null, null, false, null, null, "windows-x64"),
                    new DeviceRow(Number, "ПК по номеру", true, null, false, null, null, true, null, null, "windows-x64"),
                    new DeviceRow("this", "Этот ПК", true, null, true, null, null, false, null, null, "windows-x64"),
                    new DeviceRow("mac", "Mac", true, null, false, null, null, false, null, null, "mac-arm64"),
                    new DeviceRow("off", "Выключен", false, null, false, null, null, false, null, null, "windows-x64"),
                    new DeviceRow("482913658", "Mac по номеру", true, null, false, null, null, true, null, null, "mac-arm64"),
                    new DeviceRow("482913659", "ПК по номеру вне сети", false, null, false, null, null, true, null, null, "windows-x64"),
                ]);
                DeviceChecks.Realize(form);

                Ask("own", false, true);   // one of own devices
                Ask("this", false, false);  // this PC
                Ask("mac", false, false);   // not a Windows PC
                Ask("off", false, false);   // off the network
                Ask("482913658", false, false);
                Ask("482913659", false, false);
                Ask(Number, true, false);   // trust may be given here

                // Flattens the card's button rows into one array and tests the request and list
                // buttons separately, so a card may show either, both or neither.
                void Ask(string id, bool ask, bool manage)
                {
                    form.Choose(id);
                    var buttons = form.CardButtons.SelectMany(row => row).ToArray();
                    Expect.Equal(ask, buttons.Contains("Попросить доверие"), $"the request belongs on the card of {id}");
                    Expect.Equal(manage, buttons.Contains("Доверие…"), $"the list belongs on the card of {id}");
                }

                // Not asked first: the PC says what a PC that does not trust
                // us gives — every connection asked for.
                var statement = form.CardLines.Single(line => line.Item1 == Tr.T("ACCESS")).Item2;
                Expect.Equal("Экран ПК на глазах у человека за ним и SSH с ключом — каждый раз после «Разрешить»", statement,
                    "the card says what a PC that does not trust us gives");

                // Assigning the variable alone shows nothing; ShowTrust follows each change so the
                // form asks the lookup again.
                trusted = true;
                form.ShowTrust();
                // Once the PC trusts us, neither the request nor the list button is on the card.
                Ask(Number, false, false);
                Expect.Equal("Вам доверяют: стол, SSH и ключи — без вопроса", form.CardLines.Single(line => line.Item1 == Tr.T("ACCESS")).Item2, "the card says the PC trusts us");

                // False, a refusal, brings the request button back.
                trusted = false;
                form.ShowTrust();
                Ask(Number, true, false);
                Expect.Equal(statement, form.CardLines.Single(line => line.Item1 == Tr.T("ACCESS")).Item2, "a refusal takes the mark off the card");
            }
            finally
            {
                form?.Dispose();
            }
        });

    /// The form that asks someone at a PC: its title, the countdown
    /// that moves while the person decides, and each outcome named in
    /// Russian; closing the form cancels a pending request.
    public static void RequestInRussian()
        => InRussian(() =>
        {
            // Each case uses a fresh form; the declined outcome carries an English detail from the
            // PC, yet the expected status is the fixed Russian line.
            foreach (var (outcome, expected) in new[]
            {
                (new TrustRequestOutcome(TrustRequestStatus.Given, "", TrustScope.Device),
                    "Офисный ПК теперь доверяет этому устройству: стол, SSH и ключи — без вопроса."),
                (new TrustRequestOutcome(TrustRequestStatus.Given, "", TrustScope.Account),
                    "Офисный ПК теперь доверяет вашей учётной записи — всем вашим устройствам: стол, SSH и ключи — без вопроса."),
                (new TrustRequestOutcome(TrustRequestStatus.Refused, "The person at the PC declined the connection.", null),
                    "Человек у ПК отказал."),
            })
            {
                using var form = new TrustRequestForm(Pc);
                DeviceChecks.Realize(form);
                Expect.Equal("Galnevia — просьба о доверии", form.Text, "the request has its own title");

                // The countdown starts at seven seconds and moves while the
                // person decides.
                var reply = new TaskCompletionSource<TrustRequestOutcome>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // The inner delegate reports seven seconds once through progress, then waits on
                // reply with the token, so cancelling the run also ends that wait.
                var run = form.RunAsync((ask, ct) =>
                    TrustRequestController.RunAsync(
                        (progress, token) =>
                        {
                            progress?.Invoke(TimeSpan.FromSeconds(7));
                            return reply.Task.WaitAsync(token);
                        }, ask, null, ct));
                Pump.Until(() => form.StatusText == "Ждём ответа человека у ПК: 7 с.", "the countdown to start at seven seconds", 10000);
                // Progress was reported only once, so any change in the status after the
                // seven-second text comes from the form counting down by itself.
                Pump.Until(() => form.StatusText != "Ждём ответа человека у ПК: 7 с.", "the countdown to move", 10000);

                // RunContinuationsAsynchronously keeps the controller's continuation from running
                // inline inside SetResult on this thread.
                reply.SetResult(outcome);
                // Waits with Pump.Until rather than blocking on run, so the form's continuations
                // can run before the task completes.
                Pump.Until(() => run.IsCompleted, "the request to show an outcome", 10000);
                // Rethrows any exception from the run, so a faulted request fails the check
                // instead of leaving only a status behind.
                run.GetAwaiter().GetResult();
                Expect.Equal(expected, form.StatusText, "the outcome is shown in Russian");
            }

            // Closing the window while someone is being asked cancels the
            // link.
            using var pending = new TrustRequestForm(Pc);
            DeviceChecks.Realize(pending);
            var cancelled = false;
            // This delegate never ends by itself: the infinite delay ends only through the token,
            // and on cancellation the await throws before the line after it.
            var runPending = pending.RunAsync(async (ask, token) =>
            {
                // Records that the token fired; the registration is disposed when the delegate
                // exits.
                using var armed = token.Register(() => cancelled = true);
                await Task.Delay(Timeout.Infinite, token);
                throw new InvalidOperationException();
            });
            // Closing the window is the only thing here that can cancel the token.
            pending.Close();
            Pump.Until(() => runPending.IsCompleted, "closing the window to end a pending request", 10000);
            Expect.True(cancelled, "closing cancels the link");
        });

    /// The list of trusted accounts and of those seen at a PC reads in
    /// Russian, and giving trust asks with both scopes explained and neither
    /// the default. With nobody signed in at the PC or trust switched
    /// off, adding is refused and the notices say which. An older host only
    /// shows the update notice.
    public static void AccountsInRussian()
        => InRussian(() =>
        {
            var entries = Entries();
            using var form = new TrustedAccountsForm(Pc);
            // A signed-in user with trust switched on: the one state in which adding is allowed.
            form.RunAsync(_ => Task.FromResult<ITrustLink>(new Link("user", TrustUserFlags.TrustOn, entries))).GetAwaiter().GetResult();
            Expect.Equal("Galnevia — доверенные учётные записи Офисный ПК", form.Text, "the title names the PC");
            // Only the two "trusted" entries go to TrustedLines; the "seen" entry goes to
            // SeenLines.
            Expect.Equal(2, form.TrustedLines.Count, "both scopes are listed");
            // The 32-character keys show as their first eight characters, and the source "asked"
            // reads as "у ПК", while "owner" reads as "владельцем" below.
            Expect.Contains(form.TrustedLines[0], "Анна · всей учётной записи · ключ aaaaaaaa · Windows: user · у ПК",
                "the account row names its scope, key and source");
            Expect.Contains(form.TrustedLines[1], "Борис · только устройству «Домашний ПК» · ключ bbbbbbbb · Windows: user · владельцем",
                "the device row names its PC");
            Expect.Contains(form.SeenLines.Single(), "Борис · Рабочий ПК · ключ bbbbbbbb · устройство dddddddd · Стол · Отклонено",
                "the seen row names its keys and how it ended");
            Expect.True(form.AddEnabled, "trust can be given to the signed-in user");

            // The last entry is the declined request of Борис from Рабочий ПК.
            var exact = entries[^1];
            var question = TrustTexts.Confirm(exact, new TrustListResult(TrustStatus.Done,
                "", "user", TrustUserFlags.TrustOn, entries));
            Expect.Contains(question, "Доверять Борис с компьютера Рабочий ПК (ключ учётной записи bbbbbbbb)?", "the question names the account key");
            Expect.Contains(question, "Снятие доверия не убирает того, что учётная запись успеет оставить в учётной записи Windows user: задачи по расписанию, программы в автозагрузке.", "the question says what taking trust away leaves behind");
            Expect.Contains(question, "Только этому устройству — доверие только компьютеру Рабочий ПК: с других компьютеров этой учётной записи снова будет вопрос.", "the question explains device trust");
            Expect.Contains(question, "Всей учётной записи — всем её компьютерам, в том числе новым. Если её пароль Galnevia украдут, вор тоже подключится без вопроса.", "the question explains account trust");

            // The choice is one of two — a button each — and neither
            // button is the default: Enter leaves the question open.
            const int WmKeyDown = 0x0100;
            const int VkReturn = 0x0D;
            // Pairs each scope with its button's position from the left; a fresh dialog each pass,
            // because a press sets Scope.
            foreach (var (scope, index) in new[] { (TrustScope.Device, 0), (TrustScope.Account, 1) })
            {
                using var confirmation = new TrustedAccountsForm.TrustQuestionForm(question);
                DeviceChecks.Realize(confirmation);
                // Sorting by Left gives the on-screen order, whatever order the controls were
                // added in.
                var buttons = FormChecks.Descendants(confirmation).OfType<ThemedButton>()
                    .OrderBy(button => button.Left).ToArray();
                Expect.Same(new[] { "Только этому устройству", "Всей учётной записи", "Отмена" },
                    buttons.Select(button => button.Text).ToArray(), "the confirmation buttons are in order");
                // Cancel is the CancelButton, so Escape closes the dialog, while no AcceptButton
                // means Enter picks no scope.
                Expect.True(confirmation.AcceptButton == null && confirmation.CancelButton == buttons[2],
                    "neither choice is the default");
                var enter = Message.Create(confirmation.Handle, WmKeyDown, VkReturn, 0);
                // True means the dialog consumed Enter; Scope staying null shows no choice was
                // made by it.
                Expect.True(confirmation.PreProcessMessage(ref enter), "the dialog consumes Enter");
                Expect.Equal(null, confirmation.Scope, "Enter leaves the choice open");
                buttons[index].Press();
                Expect.Equal(scope, confirmation.Scope, "each button selects its own scope");
            }

            // Nobody signed in at the PC, or trust switched off there: adding
            // is refused and the notices say which.
            using var off = new TrustedAccountsForm(Pc);
            // An empty user with trust on and no entries: both sections show their empty-state
            // lines rather than no lines at all.
            off.RunAsync(_ => Task.FromResult<ITrustLink>(new Link(string.Empty, TrustUserFlags.TrustOn, [])))
                .GetAwaiter().GetResult();
            Expect.Equal("Никому не доверяют.", off.TrustedLines.Single(), "the trusted section has an empty state");
            Expect.Equal("Ещё никто не просил.", off.SeenLines.Single(), "the seen section has an empty state");
            Expect.Contains(off.StatusText, "Никто не вошёл в Windows на ПК", "the absence of a signed-in user is explained");

            using var disabled = new TrustedAccountsForm(Pc);
            // Trust switched off but entries present, which separates the switch notice from the
            // signed-in-user notice.
            disabled.RunAsync(_ => Task.FromResult<ITrustLink>(new Link("user", TrustUserFlags.None, entries)))
                .GetAwaiter().GetResult();
            Expect.Contains(disabled.StatusText, "Доверие на этом ПК выключено", "the trust switch is explained");
            Expect.True(!disabled.AddEnabled, "trust cannot be given with trust off or nobody signed in");

            using var nobody = new TrustedAccountsForm(Pc);
            // Trust on but nobody signed in: Add is disabled for this reason alone.
            nobody.RunAsync(_ => Task.FromResult<ITrustLink>(new Link(string.Empty, TrustUserFlags.TrustOn, entries)))
                .GetAwaiter().GetResult();
            Expect.True(!nobody.AddEnabled, "the Add button is disabled with nobody signed in");

            using var older = new TrustedAccountsForm(Pc);
            // The link factory fails with a translated message; RunAsync still completes without
            // throwing, and the form shows the message as its status with no lists.
            older.RunAsync(_ => Task.FromException<ITrustLink>(new InvalidOperationException(Tr.T("Galnevia on the PC needs updating."))))
                .GetAwaiter().GetResult();
            Expect.Equal("На ПК нужен более новый Galnevia.", older.StatusText, "an older host shows the update notice");
            Expect.Equal(0, older.TrustedLines.Count + older.SeenLines.Count, "an older host shows no lists");
        });

    /// Two trusted accounts, one for each scope, and one seen at the PC that
    /// was declined.
    internal static TrustListEntry[] Entries()
    {
        // One fixed time for both trusted entries; the seen entry is an hour later.
        var at = new DateTimeOffset(2026, 12, 1, 11, 0, 0, TimeSpan.Zero);
        // Each key is one character repeated 32 times, so its eight-character prefix in a row
        // shows which field it came from; "account" and "device" pick the two scope phrases.
        return
        [
            new TrustListEntry("trusted", new string('a', 32), "Анна", "Ноутбук", "user", "asked", "", at, "account", new string('c', 32)),
            new TrustListEntry("trusted", new string('b', 32), "Борис", "Домашний ПК", "user", "owner", "", at, "device", new string('e', 32)),
            new TrustListEntry("seen", new string('b', 32), "Борис", "Рабочий ПК", string.Empty, "desktop", "declined", at.AddHours(1), "", new string('d', 32)),
        ];
    }

    /// A scripted trust link: it reports the signed-in user, their trust flag
    /// and the entries it was given (an empty user for "nobody is signed in
    /// at the PC"), and changes nothing.
    internal sealed class Link(string user, TrustUserFlags flags, IReadOnlyList<TrustListEntry> entries) : ITrustLink
    {
        /// <summary>
        /// Always reports Ok with the user, flags and entries given to the constructor.
        /// </summary>
        public Task<TrustListResult> ListAsync(CancellationToken cancellationToken)
            => Task.FromResult(new TrustListResult(TrustStatus.Done, "", user, flags, entries));

        /// <summary>
        /// Adding and removing throw, so any attempt to change trust during a check fails it at
        /// once.
        /// </summary>
        public Task<TrustChangeResult> AddAsync(string accountKey, string windowsUser, TrustScope scope, string clientKey, CancellationToken cancellationToken)
            => throw new InvalidOperationException();

        public Task<TrustChangeResult> RemoveAsync(string accountKey, TrustScope scope, string clientKey, CancellationToken cancellationToken)
            => throw new InvalidOperationException();

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Clears recorded misses first so misses from earlier checks don't count; the miss check runs
    /// only if check returns normally, and finally restores the saved language even when an Expect
    /// throws.
    /// </summary>
    private static void InRussian(System.Action check)
    {
        var saved = Tr.Language;
        Tr.Use(UiLanguage.Russian);
        Tr.ForgetMisses();
        try
        {
            check();
            Expect.Equal(0, Tr.Misses.Count, $"all the lines have Russian: {string.Join(", ", Tr.Misses)}");
        }
        finally
        {
            Tr.Use(saved);
        }
    }
}
