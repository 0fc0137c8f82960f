/*
 * Runs one self-check that drives the shell's Windows sign-in step against fake sessions and
 * asserts three things: what reaches each session, what the connecting window shows, and whether
 * the list marks the saved login refused. All steps share one harness, one device row, one saved
 * login, one connecting window and the list's sign-in part. They run in order, and each later step
 * depends on the login state the earlier ones left, such as a refusal that only a password change
 * clears. Each step makes a fresh fake session, so its recorded sign-ins and its answer are its
 * own.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// The check of the behaviour of the This PC machine: the setting that turns floating above
/// other windows back off when a window of the machine opens, and the signing in to Windows
/// at the login screen when a connection is opened.
/// </summary>
static partial class ThisPcChecks
{
    /// <summary>
    /// A connection is opened to a PC of a saved Windows login and sends the login on its
    /// own: the password reaches the protocol only when the PC is a Windows one whose host
    /// offers signing in to Windows and a login is chosen for it. When Windows has taken it
    /// the login stays chosen. When Windows refuses it the login is marked refused until
    /// its password is changed. Any other answer, a handoff and a cancelled wait leave the
    /// login as it is, and the password buffer is wiped in every case.
    /// </summary>
    public static void ASignInToWindowsOnTheWayIn()
    {
        using Harness h = Harness.Start();
        // The id must match the device row built below, because every sign-in here is made for
        // that row while the list has this PC chosen.
        h.Server.Add("office-id", "Office PC", signsInToWindows: true);
        h.SignIn();
        DeviceListForm list = h.Shell.DeviceList;
        list.Choose("office-id");
        // Platform "windows-x64" is the only platform value this check expects to receive a
        // password; the loop below reuses this row through a with expression, changing only
        // Platform.
        DeviceRow device = new(
            Id: "office-id",
            Name: "Office PC",
            Online: true,
            LastSeen: null,
            ThisPc: false,
            Version: null,
            Number: null,
            Added: false,
            Owner: null,
            PcName: null,
            Platform: "windows-x64");

        // The password holds non-ASCII letters so that the byte comparison at the first real
        // sign-in tells UTF-8 apart from other encodings; the doubled backslash in source is a
        // single backslash at run time.
        WindowsLogin login = h.Logins.Save(
            null,
            "OFFICE\\tester",
            "pässwörd Ω",
            "Тестовая учётка");
        StartedMonitor display = new(0, 1920, 1080);
        // One display and one connecting window serve every session below, so the window's text
        // reflects whichever sign-in ran last.
        ConnectingForm progress = new(device.Name);

        // The finally block disposes the connecting window even when an Expect call throws; the
        // harness is disposed by its using declaration.
        try
        {
            // Made before any login is chosen for the PC, so the host feature alone must not cause
            // a sign-in; SignIns is where the fake session records each sign-in it is given.
            FakeClientSession bare = new(display)
            {
                // It would sign in, had a login been chosen - which is the point of the check
                Host = HostFeatures.WindowsSignIn,
            };
            Expect.Equal<WindowsSignInStatus?>(
                null,
                Dye(bare),
                "a PC with no login is not signed in to");
            Expect.Equal(0, bare.SignIns.Count, "and gets nothing");

            // A chosen login is only sent to a PC whose host offers signing in to Windows,
            // and the window says nothing of signing in where it does not
            h.Shell.ChooseLogin(list, login.Id);

            // No Host is set, so this session does not advertise Windows sign-in, and the check
            // expects no password even though a login is now chosen.
            FakeClientSession neverOffered = new(display);
            Expect.Equal<WindowsSignInStatus?>(
                null,
                Dye(neverOffered),
                "a PC that does not offer to sign in is not signed in to");
            Expect.Equal(0, neverOffered.SignIns.Count, "and gets no password");
            // Writing false == asserts absence; the window must not have gained sign-in text from
            // any of the attempts so far.
            Expect.True(
                false == progress.ShownText.Contains("Signing in", StringComparison.Ordinal),
                "the window says nothing of signing in");

            // A PC on macOS or of an unknown system does not get the saved Windows
            // password, even when its host advertises the feature
            foreach (string seen in new[] { "mac-arm64", "unknown" })
            {
                // Each platform gets its own session, so a password sent for one cannot be counted
                // against the other.
                FakeClientSession from = new(display)
                {
                    Host = HostFeatures.WindowsSignIn,
                };
                Expect.Equal<WindowsSignInStatus?>(
                    null,
                    Await(h.Shell.SignInToWindowsAsync(
                        device with { Platform = seen },
                        from,
                        progress,
                        CancellationToken.None)),
                    "a saved Windows password is not sent to another system");
                Expect.Equal(0, from.SignIns.Count, "even when it advertises a Windows sign-in feature");
            }

            FakeClientSession session = new(display)
            {
                Host = HostFeatures.WindowsSignIn,
            };
            // Started without awaiting: the fake session holds its answer open through
            // SignInAnswer, so the check can inspect what was sent and the window text while the
            // sign-in still waits.
            Task<WindowsSignInStatus?> pending = h.Shell.SignInToWindowsAsync(
                device,
                session,
                progress,
                CancellationToken.None);
            // Single throws unless exactly one sign-in was recorded, so a missing or repeated send
            // fails the check here.
            FakeSignIn sent = session.SignIns.Single();
            Expect.Equal("OFFICE\\tester", sent.User, "the user of the login goes");
            // Compared byte for byte with the UTF-8 literal; another encoding or an added
            // terminator would not match.
            Expect.True(
                sent.Sent.AsSpan().SequenceEqual("pässwörd Ω"u8),
                "with its password in UTF-8");
            Expect.Contains(
                progress.ShownText,
                "Signing in to Windows on Office PC...",
                "the window says that it signs in");
            Expect.Contains(
                progress.ShownText,
                "Login: OFFICE\\tester",
                "with the user of the login");
            Expect.True(false == pending.IsCompleted, "until Windows has answered");

            // Completing the answer is what lets pending finish, so the wipe and the login state
            // are only checked after it.
            session.SignInAnswer.SetResult(WindowsSignInStatus.SignedIn);
            Expect.Equal<WindowsSignInStatus?>(
                WindowsSignInStatus.SignedIn,
                Await(pending),
                "Windows took the login");
            // Every byte of Given must be zero by the time the task has completed, not at some
            // later point.
            Expect.True(sent.Given.All(value => value == 0), "the password buffer is wiped once it is over");
            Expect.Equal(login.Id, ChosenLoginId(), "the PC keeps its login");
            Expect.True(false == list.SignInPart.ShowsRefusal, "with nothing marked");

            // Windows not taking the password marks the login refused for the PC, until
            // the password of the login is changed
            FakeClientSession refused = new(display)
            {
                Host = HostFeatures.WindowsSignIn,
            };
            // Same device and login as the accepted step, so the refusal falls on the login that
            // step left chosen.
            Task<WindowsSignInStatus?> rejected = h.Shell.SignInToWindowsAsync(
                device,
                refused,
                progress,
                CancellationToken.None);
            refused.SignInAnswer.SetResult(WindowsSignInStatus.WrongPassword);
            Expect.Equal<WindowsSignInStatus?>(
                WindowsSignInStatus.WrongPassword,
                Await(rejected),
                "Windows did not take the password");
            // ChosenLoginId gives null both for no item and for an item without a login id, so a
            // refusal must leave the sign-in part's selection carrying no login.
            Expect.Equal(null, ChosenLoginId(), "the login is refused for the PC, as client.json says");
            Expect.True(list.SignInPart.ShowsRefusal, "and the card says so at once");
            Expect.Contains(list.SignInPart.Card.Hint, "the login OFFICE\\tester", "naming the login");

            // A PC whose login has been refused is not signed in to with it at all
            FakeClientSession insteadOfRefused = new(display)
            {
                Host = HostFeatures.WindowsSignIn,
            };
            // Relies on the refusal above still being in place; run before it, this step would
            // send the password.
            Expect.Equal<WindowsSignInStatus?>(
                null,
                Dye(insteadOfRefused),
                "a refused login is not signed in with");
            Expect.Equal(0, insteadOfRefused.SignIns.Count, "and is not sent");

            // Changing the password means that the login is worth trying again on a
            // fresh answer
            Expect.Equal(
                null,
                h.Shell.SaveLogin(login.Id, "OFFICE\\tester", "new password", string.Empty, out _),
                "a new password is kept");
            // SaveLogin is expected to return null when the save succeeds, and saving the same
            // login id with a new password must clear the refusal so the list yields the login
            // again.
            Expect.Equal(login.Id, ChosenLoginId(), "and the PC signs in with the login again");

            // Choosing another PC in the list and back, too
            list.Choose("lab-id");
            list.Choose("office-id");

            // An answer that is not a refusal comes back as the PC gave it and does not
            // mark the login
            FakeClientSession alwaysTaken = new(display)
            {
                Host = HostFeatures.WindowsSignIn,
            };
            Task<WindowsSignInStatus?> retried = h.Shell.SignInToWindowsAsync(
                device,
                alwaysTaken,
                progress,
                CancellationToken.None);
            Expect.True(
                alwaysTaken.SignIns.Single().Sent.AsSpan().SequenceEqual(
                    "new password"u8),
                "the new password goes");
            // Answers with a status cast from a number the check does not name; the sign-in must
            // return it unchanged and must not mark the login.
            alwaysTaken.SignInAnswer.SetResult((WindowsSignInStatus)77);
            Expect.Equal<WindowsSignInStatus?>(
                (WindowsSignInStatus)77,
                Await(retried),
                "what the PC said comes back as it is");
            Expect.Equal(login.Id, ChosenLoginId(), "the login is not refused");
            Expect.True(false == list.SignInPart.ShowsRefusal, "and the card says nothing");

            // A connection lost to a handoff before Windows has answered is neither
            // Windows refusing the login nor proof that Windows took it: an answer that
            // comes after it is not taken, no other password is sent, and the window goes
            // back to connecting.
            FakeClientSession handedOff = new(display)
            {
                Host = HostFeatures.WindowsSignIn,
            };
            Task<WindowsSignInStatus?> handoff = h.Shell.SignInToWindowsAsync(
                device,
                handedOff,
                progress,
                CancellationToken.None);
            Expect.True(false == handoff.IsCompleted, "the initial sign-in still waits");
            // The session closes with a SessionMove before Windows answers, and the check expects
            // that close alone to end the sign-in with null.
            handedOff.Raise(
                RemoteSessionState.Ended,
                EndReason.Timeout,
                "connection lost: RemoteClosed",
                new SessionMove(default, TimeSpan.FromSeconds(20)));
            // The answer set after the close must be ignored: even AlreadySignedIn must not turn
            // the result into a success.
            handedOff.SignInAnswer.SetResult(WindowsSignInStatus.SignedIn);
            Expect.Equal<WindowsSignInStatus?>(
                null,
                Await(handoff),
                "a handoff without its result is neither a refusal nor confirmed success");
            // Still one recorded sign-in, so the close must not lead to a second send of the
            // password.
            Expect.Equal(1, handedOff.SignIns.Count, "the ambiguous result does not send another password");
            Expect.True(
                handedOff.SignIns.Single().Given.All(value => value == 0),
                "the handoff wipes the password buffer");
            Expect.True(
                false == progress.ShownText.Contains("Signing in", StringComparison.Ordinal),
                "the initial window goes back to connecting");
            Expect.Equal(login.Id, ChosenLoginId(), "the handoff does not mark the login as refused");

            // And a cancelled wait is wound down just as much: the password buffer is
            // wiped when the sign-in is given up, not when the host happens to answer
            using CancellationTokenSource gave = new();
            FakeClientSession cancelled = new(display)
            {
                Host = HostFeatures.WindowsSignIn,
            };
            // This session is never given an answer, so the task can only end through the token
            // being cancelled.
            Task<WindowsSignInStatus?> waiting = h.Shell.SignInToWindowsAsync(device, cancelled, progress, gave.Token);
            Expect.True(false == waiting.IsCompleted, "the sign-in waits");
            gave.Cancel();
            // The check waits for the task to finish instead of asserting right after Cancel,
            // which need not complete it at once.
            Pump.Until(
                () => waiting?.IsCompleted == true,
                "the cancelled sign-in to end");

            // IsCanceled rather than a null result: a cancelled wait must surface as a cancelled
            // task, whereas a handoff returns null.
            Expect.True(waiting.IsCanceled, "a cancelled connection cancels the sign-in");
            Expect.True(
                cancelled.SignIns.Single().Given.All(value => value == 0),
                "the password buffer is wiped though the wait was cancelled");
            Expect.Equal(login.Id, ChosenLoginId(), "and the login is not marked");
        }
        finally
        {
            // Disposing here closes the window that every step above wrote its text into.
            progress.Dispose();
        }

        // The sign-in to Windows on the way into a session that answers nothing: it ends without
        // waiting, with whatever the shell made of it
        WindowsSignInStatus? Dye(FakeClientSession session)
            => Await(h.Shell.SignInToWindowsAsync(device, session, progress, CancellationToken.None));

        // What the list marks as the login of the PC now
        string? ChosenLoginId()
        {
            // Reads the login the sign-in part's picker shows; none, or one with an empty id, gives
            // null, while a non-empty id such as login.Id comes back unchanged.
            return list.SignInPart.Picker.Login?.Id
                is not { Length: > 0 } id
                ? null
                : id;
        }
    }
}
