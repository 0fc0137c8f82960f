using System.Diagnostics;
using System.Windows.Forms;

using Galnevia.Client.Redirection;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;
using Galnevia.Client.Updates;
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Setup.ThisPc;
using Galnevia.Protocol.Rest;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// The list of PCs and the cards of the devices, checked against a made-up server
/// and made-up host services.
/// </summary>
internal static partial class ThisPcChecks
{
    /// <summary>
    /// The choices on a device are the device's and not the computer's: each of them
    /// gets its own, remembers them while another is chosen and while the device is
    /// offline, and As in the Settings gives it the settings back.
    /// </summary>
    public static void EachDeviceKeepsItsChoices()
    {
        using var h = Harness.Start();
        h.Server.Add("office-id", "Office PC", online: true);
        h.Server.Add("lab-id", "Lab VM", online: false);
        h.SignIn();

        var list = h.Shell.DeviceList;
        Pump.Until(() => list.Devices.Count == 2, "the list with the office PC and the lab VM");

        list.Choose("office-id");
        var devicesPart = list.ChoicesPart.DevicesPart;
        Pump.Until(() => devicesPart.Items(DeviceGroup.Microphone).Contains("Headset (Made-up USB)"),
            "the lists of the made-up PC under the card");
        Expect.True(!list.ChoicesPart.Own && list.Quality == QualityStrategy.Low,
            "a device starts with the settings");

        // Choices of its own for this PC: another quality, the clipboard off, and
        // its microphone on — which the settings have off.
        list.QualityChoice.Choose(1);
        list.ChoicesPart.Clipboard.Checked = false;
        devicesPart.Pick(DeviceGroup.Microphone, "Headset (Made-up USB)");
        devicesPart.Tick(DeviceGroup.Microphone, true);
        Expect.True(list.ChoicesPart.Own, "a choice makes them the device's own");

        // In the file, next to the device, and the settings themselves untouched.
        var file = h.Settings.Load();
        Expect.True(file.HasOwnChoices("office-id") &&
                   file.ChoicesFor("office-id") is { Quality: QualityStrategy.High, Clipboard: false },
            "in the file, all of them");
        var microphone = file.DevicesFor("office-id").Microphone;
        Expect.True(microphone is not null && microphone.Enabled && microphone.Id == "rec-2",
            "the microphone picked for it too");
        Expect.True(file.Connect.Quality == "Low" && file.ShareClipboard
                    && !file.Devices.Microphone.Enabled,
                    "the settings are as they were");

        // Another device has none: it shows the settings, whatever the first one has.
        list.Choose("lab-id");
        Expect.True(!list.ChoicesPart.Own && list.Quality == QualityStrategy.Low
                    && list.Choices.Clipboard,
                    "another device shows the settings");
        Expect.True(!devicesPart.IsOn(DeviceGroup.Microphone), "and their microphone, which is off");

        // The settings changed while it was away: it has no choices, so it follows them.
        var settings = h.Shell.OpenSettings(SettingsPage.Connection);
        FormChecks.Descendants(settings).OfType<SegmentedChoice>().First().Choose(0);
        Expect.Equal(QualityStrategy.Low, list.Quality,
            "the device that has the settings follows them");

        // Back to the first: the choices it made are still its own.
        list.Choose("office-id");
        Expect.True(list.ChoicesPart.Own && list.Quality == QualityStrategy.High
                    && !list.Choices.Clipboard,
                    "the office PC keeps its own");
        Expect.True(devicesPart.IsOn(DeviceGroup.Microphone)
                    && devicesPart.SelectedText(DeviceGroup.Microphone) == "Headset (Made-up USB)",
                    "and its microphone");

        // As in the Settings: the settings back, the file forgets its own, and the
        // device follows the settings again.
        list.ChoicesPart.ResetButton.Press();
        Expect.True(!list.ChoicesPart.Own && list.Quality == QualityStrategy.Low
                    && list.Choices.Clipboard, "As in the settings gives it the settings back");
        Expect.True(!h.Settings.Load().HasOwnChoices("office-id"), "and the file forgets its own");

        // A device that is offline keeps its choices too, and a device taken off the
        // list takes them with it.
        list.Choose("lab-id");
        list.QualityChoice.Choose(1);
        Expect.True(h.Settings.Load().HasOwnChoices("lab-id"), "the offline device has choices of its own");
        Await(h.Shell.RemoveFromListAsync(list.Devices.First(d => d.Id == "lab-id")));
        Expect.True(!h.Settings.Load().HasOwnChoices("lab-id"),
            "a device taken off the list leaves no choices behind");
        settings.Dispose();
    }

    /// <summary>
    /// A PC whose host can be told to update itself is asked to when the newest build
    /// is signed, and comes back with the new version. A PC that cannot be told is
    /// connected to as it is; one that does not come back with the new version is
    /// given up on and connected to too, and cancelling the connection ends the wait.
    /// </summary>
    public static void RemoteUpdateBeforeConnecting()
    {
        using var h = Harness.Start();

        h.Server.Add("office-id", "Office PC", online: true);
        h.Server.SetHost("office-id", "0.1.1-dev.30+aaa", ["update-on-request"]);
        h.Server.Add("old-id", "Old PC", online: true);
        h.Server.SetHost("old-id", "0.1.1-dev.29+bbb", []);
        var build = new UpdateInfo("0.1.1-dev.31", "Galnevia-0.1.1-dev.31.exe", 1000, new string('a', 64),
                                   DateTimeOffset.UtcNow, null, null);
        h.Server.LatestBuild = build;
        h.Server.UpdateBrings = "0.1.1-dev.31+ccc";

        h.SignIn();
        var list = h.Shell.DeviceList;

        // A build that is not signed cannot be delivered, so nothing is asked of the
        // host.
        using (var window = new ConnectingForm("Office PC"))
        {
            var unsigned = Await(h.Shell.UpdateRemoteHostAsync(
                new DeviceRow("office-id", "Office PC", true, default, false), window,
                CancellationToken.None));
            Expect.True(unsigned is null && h.Server.UpdateRequests.Length == 0,
                "an unsigned release cannot request a remote update");
        }

        h.Server.LatestBuild = build with
        {
            Signature = "OvAGFTRal6Y/sbw2HIxRDjIsraaaCZg0qPOVCRvFxRYSZoHHIe7G+FdeZZwti5jePp1uuh1T3kJP6nEy17p6EA=="
        };

        // A host old enough not to know the request is not asked.
        using (var window = new ConnectingForm("Old PC"))
        {
            var handled = Await(h.Shell.UpdateRemoteHostAsync(
                new DeviceRow("old-id", "Old PC", true, default, false), window, CancellationToken.None));
            Expect.True(handled is null, "a PC that cannot be updated on request is not asked");
            Expect.True(h.Server.UpdateRequests.Length == 0, "and the server is not asked either");
        }

        using (var window = new ConnectingForm("Office PC"))
        {
            var result = Await(h.Shell.UpdateRemoteHostAsync(
                new DeviceRow("office-id", "Office PC", true, default, false), window, CancellationToken.None));
            Expect.Equal(Galnevia.Client.Shell.RemotePcUpdateState.Done, result?.State, "the PC came back with the new version");
            Expect.Same(new[] { "office-id" }, h.Server.UpdateRequests, "the update was asked for that PC once");
            Expect.Contains(window.ShownText, "0.1.1-dev.31", "the window said which version the PC is brought to");
        }

        // Back on the newest build: no request and no wait.
        using (var window = new ConnectingForm("Office PC"))
        {
            var handled = Await(h.Shell.UpdateRemoteHostAsync(
                new DeviceRow("office-id", "Office PC", true, default, false), window, CancellationToken.None));
            Expect.True(handled is null, "a PC on the newest build is not asked again");
            Expect.Equal(1, h.Server.UpdateRequests.Length, "the server was not asked again");
        }

        // A PC that does not come back with the new version is given up on and
        // connected to all the same.
        h.Server.SetHost("office-id", "0.1.1-dev.30+aaa", ["update-on-request"]);
        h.Server.UpdateBrings = null;
        list.SetMessage(null, false);
        using (var window = new ConnectingForm("Office PC"))
        {
            var result = Await(h.Shell.UpdateRemoteHostAsync(
                new DeviceRow("office-id", "Office PC", true, default, false), window, CancellationToken.None));
            Expect.Equal(Galnevia.Client.Shell.RemotePcUpdateState.GaveUp, result?.State, "a PC that does not update is given up on");
            Expect.Contains(list.MessageText, "was not updated before connecting", "and the list says the connection went on without it");
        }

        // Cancelling the connection cancels the wait.
        using (var window = new ConnectingForm("Office PC"))
        using (var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(100)))
        {
            var cancelled = false;
            try
            {
                Await(h.Shell.UpdateRemoteHostAsync(new DeviceRow("office-id", "Office PC", true, default, false),
                    window, cancel.Token));
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }
            Expect.True(cancelled, "cancelling the connection ends the wait for the update");
        }

        // A PC that came back is connected to at once: no waiting, no request.
        h.Server.SetHost("office-id", "0.1.1-dev.31+ccc", ["update-on-request"]);
        h.Server.Link("office-id", "Office PC", seen: 3);
        using (var window = new ConnectingForm("Office PC"))
        {
            var requests = h.Server.UpdateRequests.Length;
            var handled = Await(h.Shell.UpdateRemoteHostAsync(
                new DeviceRow("office-id", "Office PC", true, default, false), window, CancellationToken.None));
            Expect.True(handled is null, "a PC back on the newest build needs no update");
            Expect.Equal(requests, h.Server.UpdateRequests.Length, "and is not asked for one");
            Expect.Contains(window.ShownText, "Connecting to Office PC", "the window goes on to the connection once the PC is back");
        }
        h.Server.Link("office-id", "Office PC", seen: 1000);

        // A PC the list shows offline is not waited on.
        using (var window = new ConnectingForm("Office PC"))
        {
            var clock = Stopwatch.StartNew();
            var offline = new DeviceRow("office-id", "Office PC", false, default, false);
            var handled = Await(h.Shell.UpdateRemoteHostAsync(offline, window, CancellationToken.None));
            Expect.True(handled is null, "nothing to update on an offline PC");
            Expect.True(clock.Elapsed < TimeSpan.FromSeconds(2), "and no wait for one the list showed offline");
        }

        // A PC that stays away is connected to as it is.
        using (var window = new ConnectingForm("Office PC"))
        {
            var unknown = new DeviceRow("office-id", "Office PC", true, default, false);
            var handled = Await(h.Shell.UpdateRemoteHostAsync(unknown, window, CancellationToken.None));
            Expect.True(handled is null, "a PC that stays away is connected to as it is");
        }

        // With no builds on the server there is nothing to update to.
        h.Server.Add("office-id", "Office PC", online: true);
        h.Server.LatestBuild = null;
        using (var window = new ConnectingForm("Office PC"))
        {
            var requests = h.Server.UpdateRequests.Length;
            var handled = Await(h.Shell.UpdateRemoteHostAsync(
                new DeviceRow("office-id", "Office PC", true, default, false), window, CancellationToken.None));
            Expect.True(handled is null, "no builds, no update");
            Expect.Equal(requests, h.Server.UpdateRequests.Length, "and no request");
        }
    }

    /// <summary>
    /// This PC is updated by its own service: Windows is asked nothing, and no setup
    /// is started by itself.
    /// </summary>
    public static void ThePcIsUpdatedByItsServiceWithoutAQuestionOfWindows()
    {
        // Nothing is under way, so the windows may update themselves.
        using (var h = Harness.Start())
        {
            h.SignIn();
            Expect.True(!h.Shell.IsBusyForSelfUpdate(),
                "signed in with nothing under way: the windows may update themselves");
        }

        // Already running, and its host takes an update on request: it is asked,
        // once, and no setup is started.
        using (var h = Harness.Start(null, false, true))
        {
            h.MakePrepared();
            h.Pc.Summary = Harness.ReadySummary() with { Version = "0.1.5+old", ExecutableSha256 = "zz99" };
            h.Server.SetHost("00112233445566778899aabbccddeeff", "0.1.5+old",
                             new[] { "update-on-request" });
            h.SignIn();
            Pump.Until(() => h.Server.UpdateRequests.Length > 0,
                       "the service of this PC to be asked to update");
            Await(h.Shell.SetupRun);
            Expect.Same(new[] { Harness.ThisDevice }, h.Server.UpdateRequests, "the request names this PC, once");
            Expect.True(h.Launcher.Requests.Count == 0,
                "and no setup was started: Windows asks nothing");
        }

        // Already running, but the host cannot take an update on request: nothing is
        // asked, and no setup is started by itself.
        using (var h = Harness.Start(null, false, true))
        {
            h.MakePrepared();
            h.Pc.Summary = Harness.ReadySummary() with { Version = "0.1.5+old", ExecutableSha256 = "zz99" };
            h.Server.SetHost("00112233445566778899aabbccddeeff", "0.1.5+old", []);
            h.SignIn();
            Pump.Until(() => h.Shell.PcController?.Current?.State == ThisPcState.ExecutableUpdatePending,
                       "the strip to offer the update");
            Await(h.Shell.SetupRun);
            Expect.True(h.Server.UpdateRequests.Length == 0, "a host too old for the request is not asked");
            Expect.True(h.Launcher.Requests.Count == 0,
                "and no setup is started by itself: the service updates it within six hours");
        }
    }

    /// <summary>
    /// An offline device can be taken off the list and off the server; an online one
    /// cannot, and the empty list does not send the person to install a host.
    /// </summary>
    public static void OfflineDevicesCanBeRemoved()
    {
        using var h = Harness.Start();
        h.Server.Add("office-id", "Office PC", online: true);
        h.Server.Add("lab-id", "Lab VM", online: false);
        h.SignIn();

        var list = h.Shell.DeviceList;
        Pump.Until(() => list.Devices.Count == 2, "the list to arrive");
        Realize(list);

        list.SelectAndRemove("office-id");
        Pause(100);
        Expect.Equal(0, h.Server.Removed.Length, "an online device cannot be removed from the list");

        list.SelectAndRemove("lab-id");
        Pump.Until(() => h.Server.Removed.Contains("lab-id"), "the offline device to be removed on the server");
        Pump.Until(() => list.Devices.Count == 1, "the list to be fetched again");
        Expect.Equal("office-id", list.Devices[0].Id, "only the online one is left");

        Expect.Contains(SetupTexts.EmptyDeviceList, "prepare",
            "the empty list no longer sends the person to install a host");
        Expect.True(!SetupTexts.EmptyDeviceList.Contains("Install the Galnevia host", StringComparison.OrdinalIgnoreCase),
            "it does not mention a separate host");
    }

    private static void UntilStrip(ThisPcStrip strip, Func<ThisPcStrip, bool> wanted, string because)
    {
        try
        {
            Pump.Until(() => wanted(strip), because);
        }
        catch (SelfCheckException failure)
        {
            throw new SelfCheckException(
                $"{failure.Message} (the strip showed: {strip.ShownKind}, \"{strip.ShownText}\", " +
                $"button \"{(strip.ButtonShown ? strip.ButtonText : string.Empty)}\")");
        }
    }

    private static string ShownButton(Harness h) =>
        h.Shell.DeviceList is { Strip: { ButtonShown: true } shown } ? shown.ButtonText : string.Empty;

    /// <summary>A setup that waits until its page is left, as a real setup would.</summary>
    private static async Task<SetupResult> WaitsUntilCancelled(SetupLaunchRequest request,
                                                               ISetupObserver observer,
                                                               CancellationToken cancellationToken)
    {
        await Task.Delay(Timeout.Infinite, cancellationToken).ConfigureAwait(true);
        return new SetupResult(SetupExit.Cancelled, null, null, null);
    }

    private static void Realize(Control root)
    {
        _ = root.Handle;
        foreach (Control child in root.Controls)
        {
            Realize(child);
        }
    }

    private static void Pause(int milliseconds) => Pump.For(milliseconds);

    /// <summary>
    /// A PC is added by its number: it appears in the list with the name given to it,
    /// stays chosen, can be removed again, and with an older server, which keeps
    /// none, the client says so.
    /// </summary>
    public static void PcsAddedByNumber()
    {
        using var h = Harness.Start();
        h.Server.Add("office-id", "Office PC", online: true);
        h.Server.OtherPcs["482913658"] = true;
        h.SignIn();
        var list = h.Shell.DeviceList;
        Expect.Equal(null, Await(h.Shell.AddPcAsync("482913658", "Ноутбук Гостя")),
            "a PC of another account is added by its number");
        var added = list.Devices.Single(device => device.Added);
        Expect.True(added is not null && added.Id == "482913658" && added.Name == "Ноутбук Гостя"
                    && added.Online && added.Number == "482913658",
            "it is in its section with the name given to it");
        Expect.Equal("482913658", list.SelectedDevice?.Id, "and chosen");
        Expect.True(list.Devices.Any(device => device.Id == "office-id" && !device.Added),
            "the devices of the account stay where they were");

        Await(h.Shell.RefreshDevicesAsync());
        Expect.True(list.Devices.Any(device => device.Added && device.Id == "482913658"),
            "a refresh lists it again: the server keeps it");

        var missing = Await(h.Shell.AddPcAsync("100000001", null));
        Expect.Contains(missing ?? string.Empty, "No PC has this number", "a number nobody has is said");

        Await(h.Shell.RemoveFromListAsync(added!));
        Expect.True(!list.Devices.Any(device => device.Added), "it leaves the list");
        Expect.True(h.Server.AddedPcs.Count == 0, "and the server forgets it");

        h.Server.AddedPcs = null;
        Await(h.Shell.RefreshDevicesAsync());
        Expect.True(list.Devices.All(device => !device.Added) && list.Devices.Any(device => device.Id == "office-id"),
            "an older server lists the devices of the account");
        Expect.Contains(Await(h.Shell.AddPcAsync("482913658", null)) ?? string.Empty, "does not keep",
            "and says it does not keep added PCs");
    }

    /// <summary>
    /// Logins in Settings and on a card: what sits in client.json is what the card
    /// shows, a login removed from the store lets a PC that signed in with it sign in
    /// with none, the page of PCs can put a login on a PC, and the page of logins
    /// says which PCs use one.
    /// </summary>
    public static void WindowsLoginsThroughTheShell()
    {
        using var h = Harness.Start();
        h.Server.Add("office-id", "Office PC", online: true);
        h.SignIn();

        var list = h.Shell.DeviceList;
        list.Choose("office-id");
        var saved = h.Logins.Save(id: null, user: "tester", password: "secret",
                                  description: "Тестовая учётка");
        h.Shell.ChooseLogin(list, saved.Id);
        Expect.Equal(saved.Id, new ClientSettingsStore(h.Directory).Load().LoginOf("office-id"),
            "the login chosen for the PC is in client.json");
        Expect.True(!new ClientSettingsStore(h.Directory).Load().HasOwnChoices("office-id"),
            "and the choices of the connection stay those of the settings");
        Expect.Equal(saved.Id, list.SignInPart.Picker.Login?.Id, "the card shows it");
        Expect.Same(new[] { "Office PC" }, h.Shell.LoginsShown().Single().UsedBy, "the page of the store names the PC that signs in with it");

        list.Choose("lab-id");
        Expect.True(list.SignInPart.Picker.Login is null, "another PC signs in with none");
        list.Choose("office-id");
        Expect.Equal(saved.Id, list.SignInPart.Picker.Login?.Id, "and the first one with its login again");

        Expect.Equal(null, h.Shell.SaveLogin(saved.Id, "tester", null, "Другое описание", out var changed),
            "a login is changed without its password");
        Expect.Equal("secret", h.Logins.PasswordOf(saved.Id), "which stays");
        Expect.Equal("Другое описание", changed?.Description, "with the new description");

        h.Logins.Refusal = "The store is locked.";
        Expect.Contains(h.Shell.SaveLogin(null, "other", "x", string.Empty, out _), "The store is locked.",
            "what Windows says when it does not keep a login is said");
        h.Logins.Refusal = null;

        h.Shell.RemoveLogin(saved);
        Expect.Equal(0, h.Logins.List().Count, "a login removed leaves the store");
        Expect.Equal(null, new ClientSettingsStore(h.Directory).Load().LoginOf("office-id"),
            "and the PC that signed in with it signs in with none");
        Expect.True(list.SignInPart.Picker.Login is null, "the card shows none");
    }

    /// <summary>
    /// A login the host refused: the PC no longer signs in with it and the card says
    /// so, naming the login; changing the login without its password leaves the
    /// refusal, while a new password or choosing a login again ends it.
    /// </summary>
    public static void ARefusedLoginThroughTheShell()
    {
        using var h = Harness.Start();
        h.Server.Add("office-id", "Office PC", online: true);
        h.SignIn();

        var list = h.Shell.DeviceList;
        list.Choose("office-id");
        var saved = h.Logins.Save(id: null, user: "tester", password: "secret",
                                  description: "Тестовая учётка");
        var other = h.Logins.Save(id: null, user: "second-user", password: "another",
                                  description: string.Empty);

        // A refusal counts only for the login the PC signs in with.
        h.Shell.ChooseLogin(list, saved.Id);
        h.Shell.LoginRefused("office-id", other.Id, null);
        Expect.Equal(saved.Id, new ClientSettingsStore(h.Directory).Load().LoginToSignInWith("office-id"),
            "a refusal of a login the PC does not sign in with is no refusal");
        h.Shell.LoginRefused("office-id", saved.Id, null);
        Expect.Equal(null, new ClientSettingsStore(h.Directory).Load().LoginToSignInWith("office-id"),
            "a refused login is not signed in with, as client.json says");
        Expect.True(list.SignInPart.ShowsRefusal, "the card says so at once");
        Expect.Contains(list.SignInPart.Card.Hint, "the login tester", "naming the login");

        // Another PC has none; this one has it again when it is chosen.
        list.Choose("lab-id");
        Expect.True(!list.SignInPart.ShowsRefusal, "another PC has no refusal");
        list.Choose("office-id");
        Expect.True(list.SignInPart.ShowsRefusal, "and the PC has it again when it is chosen");

        // Changing the login without its password leaves the refusal; a new password
        // ends it.
        Expect.Equal(null, h.Shell.SaveLogin(saved.Id, "tester", null, "Другое описание", out _),
            "the login is changed without its password");
        Expect.Equal(null, new ClientSettingsStore(h.Directory).Load().LoginToSignInWith("office-id"),
            "which leaves the refusal");
        Expect.Equal(null, h.Shell.SaveLogin(saved.Id, "tester", "new secret", "Другое описание", out _),
            "a new password is kept");
        Expect.Equal(saved.Id, new ClientSettingsStore(h.Directory).Load().LoginToSignInWith("office-id"),
            "and the PC signs in with the login again");

        // No refusal left to show: the card has no line.
        list.Choose("lab-id");
        list.Choose("office-id");
        Expect.True(!list.SignInPart.ShowsRefusal, "with no line on the card");

        // Refused again; choosing another login, and then the refused one back, signs
        // in with the one chosen and leaves no line.
        h.Shell.LoginRefused("office-id", saved.Id, new DateTimeOffset(2026, 10, 23, 14, 2, 0, TimeSpan.FromHours(3)));
        Expect.True(list.SignInPart.ShowsRefusal, "refused again");
        h.Shell.ChooseLogin(list, other.Id);
        Expect.Equal(other.Id, new ClientSettingsStore(h.Directory).Load().LoginToSignInWith("office-id"),
            "another login chosen is signed in with");
        Expect.True(!list.SignInPart.ShowsRefusal, "and the card has no line");
        h.Shell.ChooseLogin(list, saved.Id);
        Expect.Equal(saved.Id, new ClientSettingsStore(h.Directory).Load().LoginToSignInWith("office-id"),
            "the first login chosen back has no refusal any more");
    }
}
