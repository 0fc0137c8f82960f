/*
 * Drives the desktop shell end to end through a Harness, a server whose devices and answers the
 * checks set, and an SSH link whose replies are scripted through Next, and checks each outcome
 * with Expect. The SSH check runs as one long sequence on a single Harness, so every step depends
 * on the keys, bindings and pending detaches that earlier steps left in settings. The pairing
 * checks give the Harness the Windows parts from PairingParts, then read back what the pipe and
 * the server recorded. Shell tasks are only read after Await has pumped until they complete.
 */
namespace Galnevia.Client.SelfCheck;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Sessions;
using Galnevia.Client.Settings;
using Galnevia.Client.ThisPc;
using Galnevia.Client.UI;
using Galnevia.Crypto.Tickets;
using Galnevia.Protocol.Rest;

/// <summary>
/// Checks of this PC through the shell: SSH keys attached to the PCs of the account, and the pairing of this PC with the service.
/// </summary>
internal static partial class ThisPcChecks
{
    /// <summary>
    /// A PC gets keys through the shell: it is given the SSH connections afresh at once, two keys are attached to it by a click, one is taken away, and a key whose files are taken off this PC is kept but not given to the SSH link.
    /// </summary>
    public static void SshKeysThroughTheShell()
    {
        using Harness h = Harness.Start();
        h.Server.Add("office-id", "Office PC", online: true);
        h.SignIn();
        DeviceListForm list = h.Shell.DeviceList;
        SshAccessCard card = list.SshAccessPart;

        // Without ssh-keygen no key files can be made, and every later step needs real files, so
        // the check confirms only the refusal and ends.
        if (SshClientFiles.FindKeyGenerator() == null)
        {
            Expect.Contains(Await(h.Shell.MakeSshKeyAsync("Ключ", null)) ?? string.Empty, "no ssh-keygen",
                "a PC without ssh-keygen says so instead of making a key");
            return;
        }

        SshKey? how = null;
        // MakeSshKeyAsync returns null on success and a message on failure, and its callback hands
        // back the key made. A name with leading, trailing and doubled spaces must come back
        // trimmed and single-spaced.
        Expect.Equal(null, Await(h.Shell.MakeSshKeyAsync("  Ноутбук   MSI ", made => how = made)), "a key is made");
        Expect.True(how != null && how.Name == "Ноутбук MSI" && !how.IsLost,
            "with its name cleaned of the spaces");
        Expect.True(File.Exists(how!.PrivateKeyPath) && File.Exists(how.PublicKeyPath), "and its two files");
        // The private file must lie under the ssh-keys folder of the Harness directory, compared
        // without case as Windows paths are.
        Expect.True(how.PrivateKeyPath.StartsWith(Path.Combine(h.Directory, "ssh-keys"), StringComparison.OrdinalIgnoreCase),
            "in the folder of the bank, not in the .ssh of this PC");
        Expect.Equal(how.Id, h.Shell.Settings.SshKeys.Single().Id, "client.json keeps the key");
        // A name of spaces trims to nothing. The ?? turns a null, which means success, into an
        // empty string, so an unexpected success fails the Contains check.
        Expect.Contains(Await(h.Shell.MakeSshKeyAsync("   ", null)) ?? string.Empty, "needs a name",
            "a key without a name is refused in words");
        Expect.Equal(1, h.Shell.SshKeysShown().Count, "and none is made");

        // RenameSshKey also returns null on success and only changes the stored name, so the same
        // paths must still exist.
        Expect.Equal(null, h.Shell.RenameSshKey(how.Id, "Рабочий"), "a key is renamed");
        Expect.Equal("Рабочий", h.Shell.Settings.SshKeys.Single().Name, "client.json keeps the name");
        Expect.True(File.Exists(how.PrivateKeyPath), "and the files stay where they were");
        Expect.Contains(h.Shell.RenameSshKey(how.Id, " ") ?? string.Empty, "needs a name", "a name of spaces is refused");

        // The key is taken from the shown list rather than from the callback, so later steps use
        // it as settings now hold it, under its new name.
        SshKey key = h.Shell.SshKeysShown().Single().Key;
        list.Choose("office-id");
        Expect.True(card.Available && card.AttachButton.Enabled, "an online PC takes a key");

        // Asked, it has not answered yet: the card is busy and the key is not attached.
        TaskCompletionSource<SshKeyResult> gate = new();
        h.SshLink.Next = _ => gate.Task;
        card.Pick(new SshKeyListItem(SshKeyListAction.Key, key));
        Expect.True(card.Busy && !card.AttachButton.Enabled, "while the PC takes the key the card is busy");
        // The pattern takes the single recorded attach, a request for the office device paired
        // with the key that was sent.
        Expect.True(h.SshLink.Attached.Single() is ({ DeviceId: "office-id" }, { } asked) && asked.Id == key.Id,
            "the PC is asked for the key");
        Expect.Equal(0, h.Shell.Settings.SshBindingsOf("office-id").Count, "and nothing is kept yet");

        // The PC says the key is on the account of Windows it is signed in as: client.json has it, the card has a line.
        gate.SetResult(FakeSshKeyLink.Done(h.SshLink.Attached.Single().Item1, "alice"));
        Pump.Until(() => card.Available, "the card to be free again");
        Expect.Equal(key.Id, h.Shell.Settings.SshBindingsOf("office-id").Single().Key, "client.json keeps the attachment");
        Expect.Equal("alice", h.Shell.Settings.SshBindingsOf("office-id").Single().User,
            "with the account the PC named");
        Expect.True(card.AccountText == "alice" && card.Rows.Count == 1 && card.Rows[0].Key.Id == key.Id,
            "the card shows the account and the key");
        Expect.Same(["Office PC · alice"], h.Shell.SshKeysShown().Single().Uses.Select(use => use.Line),
            "and the page of the keys names the PC and the account");
        SshBoundKey? bound = h.Shell.SshBoundKeyOf("office-id");
        Expect.True(bound != null && bound.Name == "Рабочий" && bound.User == "alice" && bound.PrivateKeyPath == key.PrivateKeyPath,
            "the SSH link is given the key attached");

        // A second key is made; nobody is signed in at the PC: the key is refused in words and not attached.
        h.SshLink.Next = _ => Task.FromResult(FakeSshKeyLink.Failed(SshKeyOutcome.NobodySignedIn,
            "Nobody is signed in to Windows at the PC, so there is no account to give the key to."));
        Expect.Equal(null, Await(h.Shell.MakeSshKeyAsync("Агент", null)), "another key is made");
        SshKey second = h.Shell.SshKeysShown().Single(shown => shown.Key.Name == "Агент").Key;
        card.Pick(new SshKeyListItem(SshKeyListAction.Key, second));
        Expect.True(!card.Busy && card.Card.HintIsError && card.Card.Hint.StartsWith("Nobody is signed in", StringComparison.Ordinal),
            "the card says in red why the PC did not take the key");
        Expect.Equal(1, h.Shell.Settings.SshBindingsOf("office-id").Count, "and the key is not attached");

        // The next answer that takes the key takes the line away too.
        h.SshLink.Next = request => Task.FromResult(FakeSshKeyLink.Done(request, "alice"));
        // Picking the refused key again now succeeds: the hint is cleared and the card shows both
        // keys.
        card.Pick(new SshKeyListItem(SshKeyListAction.Key, second));
        Expect.True(card.Card.Hint.Length == 0 && card.Rows.Count == 2, "the next answer takes the line away");

        // A key is taken away from one PC of the account by a click on its line.
        card.Rows[1].DetachButton.Press();
        (SshKeyRequest detachAsk, string user, string sent) = h.SshLink.Detached.Single();
        Expect.True(user == "alice" && sent == second.PublicKey && detachAsk.DeviceId == "office-id",
            "the PC is asked to take the key away from the account");
        // Only the first key may remain bound to the office PC.
        Expect.True(h.Shell.Settings.SshBindingsOf("office-id").Select(binding => binding.Key)
            .SequenceEqual([key.Id]), "client.json forgets it");
        Expect.Equal(1, card.Rows.Count, "and the card shows one key");
        // Detaching removes only the binding; both keys stay in settings.
        Expect.Equal(2, h.Shell.Settings.SshKeys.Count, "the bank still has both keys");

        // The same key on a second PC, then one PC is gone: attaching a PC that is not online changes nothing, and a line
        // of a PC not online takes no click.
        h.Server.Add("lab-id", "Lab VM", online: true);
        Await(h.Shell.RefreshDevicesAsync());
        list.Choose("lab-id");
        // The lab PC is now chosen, and the link still answers Done, so the first key is attached
        // there too.
        card.Pick(new SshKeyListItem(SshKeyListAction.Key, key));
        Expect.Equal(key.Id, h.Shell.Settings.SshBindingsOf("lab-id").Single().Key, "a second PC takes the key");
        h.Server.Add("lab-id", "Lab VM", online: false);
        Await(h.Shell.RefreshDevicesAsync());
        // Once the PC is offline, the card, its attach button and the detach button of its only
        // row must all be disabled.
        Expect.True(!card.Available && !card.AttachButton.Enabled && !card.Rows[0].DetachButton.Enabled,
            "a PC that is gone takes no key and gives none back");

        // A key whose private file is taken off this PC stays in client.json, but is not given to the SSH link.
        int flushed = h.SshLink.Flushed.Count;
        // Only the private file is deleted. The key must then show as lost, and the office PC must
        // give the SSH link no bound key.
        File.Delete(key.PrivateKeyPath!);
        Expect.True(h.Shell.SshKeysShown().Single(shown => shown.Key.Id == key.Id).Key.IsLost
            && h.Shell.SshBoundKeyOf("office-id") == null, "a key whose file is gone from this PC is not given to the SSH link");

        // A key is deleted: its files go, an online PC it was attached to is asked at once to take it away —
        // though the PC chosen now is the other one — and a PC that is not online keeps it waiting.
        h.Shell.RemoveSshKey(key);
        Expect.True(!File.Exists(key.PublicKeyPath) && h.Shell.Settings.SshKeys.Single().Id == second.Id,
            "a key deleted is out of the bank, with its files");
        // The last flush must be for the office device and carry one pending detach for the
        // account that was bound.
        Expect.True(h.SshLink.Flushed.Count == flushed + 1
            && h.SshLink.Flushed[^1] is { DeviceId: "office-id", Pending: [{ User: "alice" }] },
            "a PC it was attached to that is online is asked at once to take it away, though it is not the PC chosen");
        // After that flush succeeds, the office PC keeps neither the binding nor a pending detach.
        Expect.True(h.Shell.Settings.SshBindingsOf("office-id").Count == 0 && h.Shell.Settings.SshDetachOf("office-id").Count == 0,
            "and forgets it");
        Expect.True(h.Shell.Settings.SshBindingsOf("lab-id").Count == 0
            && h.Shell.Settings.SshDetachOf("lab-id").Single() is { User: "alice" },
            "a PC that is not online keeps it waiting");

        // The PC is back: the keys that wait are asked of it with no click; it does not do it, so they keep waiting.
        h.SshLink.Next = request => Task.FromResult(request.DeviceId == "lab-id"
            ? FakeSshKeyLink.Failed(SshKeyOutcome.NotOnline, "The PC is not online.")
            : FakeSshKeyLink.Done(request, "alice"));
        h.Server.Add("lab-id", "Lab VM", online: true);
        // The refresh that sees the lab PC online again flushes it with no click, which brings the
        // count to two more than before the removal.
        Await(h.Shell.RefreshDevicesAsync());
        Expect.Equal(flushed + 2, h.SshLink.Flushed.Count, "the PC is back: the keys that wait are asked of it");
        Expect.True(h.SshLink.Flushed[^1] is { DeviceId: "lab-id", Pending: [{ User: "alice" }] },
            "with the key and the account");
        // A failure in a background flush must leave no hint on the card and must not make it
        // busy.
        Expect.True(card.Card.Hint.Length == 0 && !card.Busy, "and the card says nothing of a try in the background");
        Expect.Equal(1, h.Shell.Settings.SshDetachOf("lab-id").Count, "a PC that did not do it keeps them waiting");
        // A second refresh while the lab PC stays online must not flush again, so the count stays
        // the same.
        Await(h.Shell.RefreshDevicesAsync());
        Expect.Equal(flushed + 2, h.SshLink.Flushed.Count, "and is not asked again at the next refresh");

        // A key is taken away from a PC on the page of the keys.
        h.SshLink.Next = request => Task.FromResult(FakeSshKeyLink.Done(request, "alice"));
        list.Choose("office-id");
        // The remaining key is attached to the office PC so the page of keys gets a line to detach
        // from.
        card.Pick(new SshKeyListItem(SshKeyListAction.Key, second));
        // Only the second key is left, and only the office PC holds it, so there is exactly one
        // line.
        SshKeyUse pageLine = h.Shell.SshKeysShown().Single().Uses.Single();
        Expect.True(pageLine != null && pageLine.DeviceId == "office-id" && pageLine.Pc == "Office PC"
            && pageLine.Account == "alice" && !pageLine.Busy, "the page has a line for the PC the key is attached to");
        TaskCompletionSource<SshKeyResult> answer = new();
        h.SshLink.Next = _ => answer.Task;
        // The task is kept without waiting, so the busy state of the line can be seen while the
        // answer is held open.
        Task<string> detaching = h.Shell.DetachSshKeyFromPageAsync(new SshKeyDetach(second, pageLine));
        Expect.True(h.Shell.SshKeysShown().Single().Uses.Single().Busy, "while the PC works its line is busy");
        (SshKeyRequest lastAsk, string lastUser, string lastSent) = h.SshLink.Detached[^1];
        Expect.True(lastUser == "alice" && lastAsk is { DeviceId: "office-id" } && lastSent == second.PublicKey,
            "the PC is asked to take the key away from the account");
        // An Error reply must come back as the message prefixed by the PC's name and a colon, with
        // the binding kept.
        answer.SetResult(FakeSshKeyLink.Failed(SshKeyOutcome.Failed, "The PC could not do it."));
        Expect.Equal("Office PC: The PC could not do it.", Await(detaching), "what went wrong is said with the name of the PC");
        Expect.Equal(1, h.Shell.Settings.SshBindingsOf("office-id").Count, "and the key stays attached");
        h.SshLink.Next = request => Task.FromResult(FakeSshKeyLink.Done(request, "alice"));
        // Success returns null, and both the binding and the page line go.
        Expect.Equal(null, Await(h.Shell.DetachSshKeyFromPageAsync(new SshKeyDetach(second, pageLine))),
            "a PC that takes the key away says nothing");
        Expect.True(h.Shell.Settings.SshBindingsOf("office-id").Count == 0 && h.Shell.SshKeysShown().Single().Uses.Count == 0,
            "and the key is detached from it");

        // On the page, a PC that is not online loses the line at once and the key waits for it.
        card.Pick(new SshKeyListItem(SshKeyListAction.Key, second));
        h.Server.Add("office-id", "Office PC", online: false);
        Await(h.Shell.RefreshDevicesAsync());
        int detachedBefore = h.SshLink.Detached.Count;
        // A detach from the page for an offline PC returns null at once: the line and binding go
        // and a pending detach is stored instead of a request.
        Expect.Equal(null, Await(h.Shell.DetachSshKeyFromPageAsync(
            new SshKeyDetach(second, h.Shell.SshKeysShown().Single().Uses.Single()))), "a PC that is not online says nothing");
        Expect.True(h.Shell.SshKeysShown().Single().Uses.Count == 0 && h.Shell.Settings.SshBindingsOf("office-id").Count == 0,
            "and its line goes at once");
        SshPendingDetach waiting = h.Shell.Settings.SshDetachOf("office-id").Single();
        // The pending entry keeps the key's Identity, while a direct detach sends the PublicKey.
        Expect.True(waiting != null && waiting.User == "alice" && waiting.PublicKey == second.Identity,
            "the key waits to be taken away from it");
        Expect.Equal(detachedBefore, h.SshLink.Detached.Count, "and nothing is asked of the PC while it is not online");
        // Only office flushes are counted, because the lab PC's flushes are in the same list.
        int askedBefore = h.SshLink.Flushed.Count(request => request.DeviceId == "office-id");
        h.Server.Add("office-id", "Office PC", online: true);
        Await(h.Shell.RefreshDevicesAsync());
        // Coming back online flushes the office PC once, and with the Done reply its pending list
        // empties.
        Expect.Equal(askedBefore + 1, h.SshLink.Flushed.Count(request => request.DeviceId == "office-id"),
            "the PC is back: the key is asked of it at once");
        Expect.Equal(0, h.Shell.Settings.SshDetachOf("office-id").Count, "and waits no longer");
    }

    /// <summary>
    /// Pumps until the task completes, with a limit of 15000 passed to Pump.Until, and then returns
    /// the result. GetResult rethrows a failed task's own exception rather than an
    /// AggregateException.
    /// </summary>
    private static T Await<T>(Task<T> task)
    {
        Pump.Until(() => task.IsCompleted, "an operation to end", 15000);
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// The same as the generic form, for tasks without a result; a failure is rethrown the same
    /// way.
    /// </summary>
    private static void Await(Task task)
    {
        Pump.Until(() => task.IsCompleted, "an operation to end", 15000);
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Deletes the folder and everything in it. An IOException, such as a file still held open, is
    /// ignored so cleanup cannot fail the check; other exceptions still propagate.
    /// </summary>
    private static void TryDelete(string directory) { try { Directory.Delete(directory, true); } catch (IOException) { } }

    /// <summary>
    /// The Windows side of this PC for the checks: the pipe given, the account of Windows set, and a told memory of its own unless one is given.
    /// </summary>
    private static WindowsPairingParts PairingParts(StandInPairPipe pipe, IToldPairs? told = null) => new()
    {
        Pipe = pipe,
        Account = () => new WindowsAccountOfThisProcess(PairSid, PairWindowsName),
        Told = told ?? new MemoryToldPairs(),
    };

    /// <summary>
    /// A sign-in pairs this PC with the service, through the shell: the server gets the nonce of the service and the hash of the SID, the pipe to the service gets the pair with the proof of the server, and the window says once that this PC was paired; a list that comes again pairs nothing again. The sign-out unpairs, and the next sign-in pairs again without telling it twice. The log says the pair, with neither the SID nor the name of the account.
    /// </summary>
    public static void PairsThroughTheShell()
    {
        // A unique folder under the temp path, kept past the Harness so its logs can be read after
        // disposal, and removed in the finally block.
        string directory = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-" + Guid.NewGuid().ToString("N"));
        // The id given to the pipe is the device id the server is expected to be asked about
        // below.
        StandInPairPipe pipe = new("00112233445566778899aabbccddeeff");
        MemoryToldPairs told = new();
        try
        {
            using (Harness h = Harness.Start(directory, withServices: true,
                pairing: PairingParts(pipe, told)))
            {
                h.MakePrepared();
                h.SignIn();
                DeviceListForm list = h.Shell.DeviceList;
                // Pairing runs in the background: first wait for the pipe to record a pair, then
                // for the pairing task to finish before its records are read.
                Pump.Until(() => pipe.Pairs.Length == 1, "a sign-in on a PC of the account pairs it");
                Await(h.Shell.Pairing.Running);
                (string payload, byte[] nonce, DateTimeOffset _) = pipe.Pairs[0];
                (string deviceId, string sent, WindowsPairRequest body, string token) = h.Server.PairRequests.Single();
                Expect.Equal("00112233445566778899aabbccddeeff", deviceId, "the server is asked for the device of this PC");
                // The nonce the service gave the pipe must reach the server in Base64.
                Expect.Equal(Convert.ToBase64String(nonce), body.Nonce, "with the nonce of the service");
                // The server gets only PairProof.SidHashOf of the SID and this nonce, so the hash
                // is bound to one pairing.
                Expect.Equal(Convert.ToBase64String(PairProof.SidHashOf(PairSid, nonce)), body.SidHash, "and the hash of the SID with it");
                // The raw request text is searched without case for both the SID and the Windows
                // name.
                Expect.True(!sent.Contains(PairSid, StringComparison.OrdinalIgnoreCase)
                    && !sent.Contains(PairWindowsName, StringComparison.OrdinalIgnoreCase),
                    "the server sees neither the SID nor the name");
                // The token the server returned must equal the proof the pipe computes for the
                // payload it received.
                Expect.Equal(token, StandInPairPipe.ProofOf(payload), "the service gets the proof of the server");
                Pump.Until(() => list.MessageText == PairTexts.FirstPair(PairWindowsName), "the first pair is told above the list");
                // A list that comes again does not pair again.
                Await(h.Shell.RefreshDevicesAsync());
                Await(h.Shell.Pairing.Running);
                Expect.Equal(1, pipe.Pairs.Length, "a list that comes again does not pair again");
                // The sign-out unpairs, and the next sign-in pairs again — it is not told again.
                Await(h.Shell.SignOutAsync());
                Await(h.Shell.Unpairing);
                Expect.Equal(1, pipe.Unpairs, "the sign-out unpairs");
                // Item1 of the last pipe line must be the unpair message, sent after the pair.
                Expect.True(pipe.Lines[^1].Item1 == "{\"t\":\"unpair\"}", "after the pair");
                h.SignIn();
                list = h.Shell.DeviceList;
                Pump.Until(() => pipe.Pairs.Length == 2, "a sign-in again pairs again");
                Await(h.Shell.Pairing.Running);
                // The pause gives the window time to show a message if it were going to; the check
                // expects it not to repeat the first-pair text.
                Pause(200);
                Expect.True(list.MessageText != PairTexts.FirstPair(PairWindowsName), "the pair is not told twice");
            }

            // The log says the pair, but neither the SID nor the name of the account.
            string text = string.Concat(Directory.EnumerateFiles(Path.Combine(directory, "logs"), "*.log").Select(ReadShared));
            Expect.Contains(text, "paired at 00112233445566778899aabbccddeeff", "the log says the PC was paired");
            Expect.True(!text.Contains(PairSid, StringComparison.OrdinalIgnoreCase), "the log has no SID");
            Expect.True(!text.Contains(PairWindowsName, StringComparison.OrdinalIgnoreCase), "the log has no name of the account of Windows");
        }
        finally { TryDelete(directory); }
    }

    /// <summary>
    /// A sign-in the server does not take any more is signed out, through the shell, and that unpairs this PC as a sign-out does.
    /// </summary>
    public static void AnExpiredSignInUnpairsThroughTheShell()
    {
        StandInPairPipe pipe = new("00112233445566778899aabbccddeeff");
        using (Harness h = Harness.Start(null, withServices: true,
            pairing: PairingParts(pipe)))
        {
            h.MakePrepared();
            h.SignIn();
            Pump.Until(() => pipe.Pairs.Length == 1, "a sign-in on a PC of the account pairs it");
            Await(h.Shell.Pairing.Running);

            // With every request refused, the refresh must end the sign-in: the device list is
            // cleared, and then the unpairing runs.
            h.Server.Accepts = _ => false;
            Await(h.Shell.RefreshDevicesAsync());
            Expect.True(h.Shell.DeviceList == null, "a sign-in the server does not take any more is signed out");
            Await(h.Shell.Unpairing);
            Expect.Equal(1, pipe.Unpairs, "and that unpairs");
        }
    }

    /// <summary>
    /// A PC whose device id is none of the devices in the account's list is not paired: the pipe of pairs is not opened and the server is not asked, also when the window was told not now before.
    /// </summary>
    public static void APcNotOfTheAccountIsNotPairedThroughTheShell()
    {
        string directory = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-" + Guid.NewGuid().ToString("N"));
        // The folder must exist before the settings store can save the not-now answer the Harness
        // will start with.
        Directory.CreateDirectory(directory);
        try
        {
            // A user who has already answered the window down to not now.
            Expect.True(new ClientSettingsStore(directory).TrySave(new ClientSettings { SkipAutomaticPreparation = true }),
                "the window was told not now before");

            // Not of the account: this PC has a device id that is none of the devices in the account's list.
            StandInPairPipe notMe = new("ffeeddccbbaa99887766554433221100");
            using (Harness same = Harness.Start(directory, withServices: true,
                pairing: PairingParts(notMe)))
            {
                same.MakePrepared();
                // The summary is given the same id as the pipe, which differs from the device in
                // the account's list.
                same.Pc.Summary = Harness.ReadySummary() with { DeviceId = "ffeeddccbbaa99887766554433221100" };
                same.SignIn();
                DeviceListForm list = same.Shell.DeviceList;
                // Waiting for both the list and the controller's id means the absence of pairing
                // below cannot be blamed on a sign-in that had not finished.
                Pump.Until(() => list.Devices.Any(device => device.Id == "00112233445566778899aabbccddeeff")
                    && same.Shell.PcController?.ThisPcDeviceId == "ffeeddccbbaa99887766554433221100",
                    "the list and this PC");
                // The refresh and the pause give the shell a chance to pair; the pipe must still
                // have no connections and the server no requests.
                Await(same.Shell.RefreshDevicesAsync());
                Pause(200);
                Expect.Equal(0, notMe.Connections, "the pipe of pairs is not opened");
                Expect.Equal(0, same.Server.PairRequests.Length, "and the server is not asked");
                return;
            }
        }
        finally { TryDelete(directory); }
    }

    /// <summary>
    /// Reads a file that may be open in writing, for a log.
    /// </summary>
    private static string ReadShared(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }
}
