/*
 * Pictures of the client's windows, filled with made-up PCs, sessions, logins and keys, for a
 * person to look over: Write draws every window of FormChecks.EveryWindow, the device list and
 * its journal into one PNG file each, off screen. The made-up data is also what the checks of the
 * journal, the settings and the SSH keys read.
 */
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// The windows of the client as pictures, and the made-up things they show.
/// </summary>
internal static class Snapshots
{
    /// <summary>The install of this PC in the made-up journal; its device is Study PC.</summary>
    private const string ThisInstall = "study-install";

    private const string ThisDevice = "study-id";

    /// <summary>
    /// Draws each window, never shown, into a PNG file of its own in <paramref name="directory"/>,
    /// and writes a line with the file's path for each.
    /// </summary>
    public static void Write(string directory, TextWriter output)
    {
        Directory.CreateDirectory(directory);
        IEnumerable<(string Name, Func<Form> Build)> windows = FormChecks.EveryWindow().Concat(
        [
            ("devices", () => DeviceList(journal: false)),
            ("journal", () => DeviceList(journal: true)),
        ]);
        foreach ((string name, Func<Form> build) in windows)
        {
            using Form form = build();
            DeviceChecks.Realize(form);
            form.PerformLayout();
            using Bitmap picture = new(Math.Max(1, form.Width), Math.Max(1, form.Height));
            form.DrawToBitmap(picture, new Rectangle(Point.Empty, picture.Size));
            string file = Path.Combine(directory, string.Concat(name.Select(c => char.IsLetterOrDigit(c) ? c : '-')) + ".png");
            picture.Save(file, ImageFormat.Png);
            output.WriteLine("snapshot  " + file);
        }
    }

    /// <summary>The device list with the made-up PCs, the office PC chosen, or its journal open.</summary>
    private static DeviceListForm DeviceList(bool journal)
    {
        DeviceListForm form = new("alice", new FakeScreens(FormChecks.TwoScreens), FormChecks.MadeUpCatalogues());
        form.SetDevices(MadeUpJournalDevices());
        form.Choose("office-id");
        if (journal)
        {
            form.JournalTab.Press();
            form.Journal.SetItems(MadeUpJournal());
        }
        return form;
    }

    /// <summary>The device list with the settings open on <paramref name="page"/>, filled with made-up things.</summary>
    public static Form MadeUpSettings(SettingsPage page)
    {
        DeviceListForm form = new("alice", new FakeScreens(FormChecks.TwoScreens), FormChecks.MadeUpCatalogues());
        form.SetDevices(MadeUpJournalDevices());
        IReadOnlyList<SshKeyShown> keys = MadeUpSshKeys();
        DateTimeOffset kept = DateTimeOffset.Now.AddDays(-12);
        IReadOnlyList<LoginShown> logins =
        [
            new(new WindowsLogin(WindowsLogin.NewId(), "tester", "Офис", kept), ["Office PC"]),
            new(new WindowsLogin(WindowsLogin.NewId(), "tester2", string.Empty, kept), ["Lab VM", "Basement PC"]),
        ];
        form.ShowSettings(new SettingsView(new ClientSettings(), new SettingsContext(
            "alice", "0.1.1-dev.1", FormChecks.MadeUpCatalogues(), new FakeScreens(FormChecks.TwoScreens),
            () => logins, () => keys, new FakeGraphics(MadeUpCards.Lists())), page));
        return form;
    }

    /// <summary>
    /// Five sessions seen from Study PC, the newest first: a running one from the spare laptop, one
    /// to the office PC, one to the lab VM that did not start, one ended by a sign-in at Study PC,
    /// and one between two other PCs of the account.
    /// </summary>
    public static IReadOnlyList<JournalItem> MadeUpJournal()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        JournalParameters office = new("auto", "work", null, "direct",
            [new(1920, 1080, 1920, 1080, 144), new(2560, 1440, 1920, 1080, 140)],
            "h264_nvenc", "D3D11VA (NVIDIA GeForce RTX 4080)", 7, 0.12, 18400, ["sound", "microphone", "clipboard"], 2, 2, 0);
        JournalParameters basement = new("low", "work", 60, "relay", [new(1920, 1080, 1920, 1080, 58, 60)],
            "h264_amf", "D3D11VA (Intel(R) UHD Graphics)", 34, 0.4, 6200, [], null, null, 1);
        SessionJournalEntry[] entries =
        [
            new("s-running", "active", now.AddMinutes(-25), null, null, "Spare laptop", "spare-install", "alice",
                ThisDevice, "Study PC", "204943356", null, null, string.Empty, null!),
            new("s-office", "ended", now.AddHours(-3), now.AddHours(-3).AddSeconds(4352), 4352, "Study PC", ThisInstall, "alice",
                "office-id", "Office PC", "482913657", "client", "ClientRequested", "disconnected by the client", office),
            new("s-lab", "failed", now.AddHours(-5), null, null, "Study PC", ThisInstall, "alice",
                "lab-id", "Lab VM", string.Empty, "server", null, "The host did not answer in time.", null!),
            new("s-basement", "ended", now.AddDays(-1), now.AddDays(-1).AddMinutes(40), 2400, "Basement PC", "basement-install", "alice",
                ThisDevice, "Study PC", "204943356", "host", "LocalSignIn", string.Empty, basement),
            new("s-between", "ended", now.AddDays(-2), now.AddDays(-2).AddMinutes(8), 480, "Spare laptop", "spare-install", "alice",
                "lab-id", "Lab VM", string.Empty, "client", "ClientRequested", "disconnected by the client", null!),
        ];
        return [.. entries.Select(entry => JournalItem.From(entry, ThisInstall, ThisDevice))];
    }

    /// <summary>The PCs the made-up journal names: the office PC and the spare laptop online, the lab VM offline, and Study PC, this one.</summary>
    public static IReadOnlyList<DeviceRow> MadeUpJournalDevices() =>
    [
        new("office-id", "Office PC", true, null, false, "0.1.1-dev.31", "482913657"),
        new("lab-id", "Lab VM", false, DateTimeOffset.UtcNow.AddHours(-3), false, "0.1.1-dev.30"),
        new("spare-id", "Spare laptop", true, null, false, "0.1.1-dev.31"),
        new(ThisDevice, "Study PC", true, null, true, "0.1.1-dev.31", "204943356"),
    ];

    /// <summary>
    /// A key of the bank as the bank keeps it: an Ed25519 key whose public half is made from its id,
    /// kept in the bank's folder under its id.
    /// </summary>
    public static SshKey MadeUpSshKey(string id, string name, string fingerprint, DateTimeOffset created)
    {
        byte[] type = Encoding.ASCII.GetBytes("ssh-ed25519");
        byte[] blob = [0, 0, 0, (byte)type.Length, .. type, 0, 0, 0, 32, .. SHA256.HashData(Encoding.UTF8.GetBytes(id))];
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galnevia", "ssh", id);
        return new SshKey(id, name, created, "ssh-ed25519 " + Convert.ToBase64String(blob), "ed25519", fingerprint,
            Path.Combine(folder, "id_ed25519"), Path.Combine(folder, "id_ed25519.pub"), false);
    }

    /// <summary>
    /// Three keys: one attached to the office PC, one to two PCs of other people, and one attached
    /// to none.
    /// </summary>
    public static IReadOnlyList<SshKeyShown> MadeUpSshKeys() =>
    [
        new(MadeUpSshKey("0a1b2c3d4e5f", "Ноутбук MSI", "SHA256:Zr4kQ7mYw1xLp9TgVb2HnC8dEa5JfUo3sIiR6yXtKe0", DateTimeOffset.Now.AddDays(-40)),
            [new SshKeyUse("office-id", "Office PC", "tester")]),
        new(MadeUpSshKey("1b2c3d4e5f6a", "Агент на ubuntu-work", "SHA256:p3Rt8sLwQ1vNc6YhGd0KjXb4Mz7AeU2fTo9iHqWyE5g", DateTimeOffset.Now.AddDays(-9)),
            [new SshKeyUse("desktop-a1b2c3d", "DESKTOP-A1B2C3D", "devuser"), new SshKeyUse("qa-vm", "QA-VM", "tester")]),
        new(MadeUpSshKey("2c3d4e5f6a7b", "Рабочий ключ", "SHA256:Hc5Vn2Qe8WsKx1Lt6PbRm9Gj4Zu0YaDf3Io7TkEw2Nq", DateTimeOffset.Now.AddDays(-2)),
            []),
    ];
}
