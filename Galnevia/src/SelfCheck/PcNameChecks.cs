/*
 * Checks the naming of a PC: the window that asks for the name and waits for the server's answer,
 * the four ways the device list offers it (F2, the menu of a row, the button of the card and a
 * chosen row), and that the card keeps every button inside itself at any width of the window.
 */
using System.Windows.Forms;
using Galnevia.Client.UI;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// A PC's name: asked in a window of its own, kept only when the server takes it, and offered
/// wherever the list shows the PC.
/// </summary>
internal static class PcNameChecks
{
    /// <summary>A PC of the account that its host calls DESKTOP-7QK2M, shown as Office PC.</summary>
    private static readonly DeviceRow Office = new("office", "Office PC", true, null, false, null, "482913657", false, null, "DESKTOP-7QK2M", "windows-x64");

    /// <summary>
    /// The window starts with the name the PC has, trims what is typed, asks nobody about a name
    /// that did not change, waits with its button off while the server is asked, and shows the
    /// server's refusal until the name is typed again.
    /// </summary>
    public static void TheWindowThatNamesAPc()
    {
        // What the PC is called when nothing else names it: its own name, else its number.
        Expect.Equal("DESKTOP-7QK2M", PcNameForm.OwnName(Office), "the PC's own name comes first");
        Expect.Equal("482 913 657", PcNameForm.OwnName(Office with { PcName = null }), "then its number");
        Expect.Equal("Office PC", PcNameForm.OwnName(Office with { PcName = null, Number = null }), "then the name in the list");

        List<string> asked = [];
        TaskCompletionSource<string?> answer = new();
        using (PcNameForm window = new(Office, name => { asked.Add(name); return answer.Task; }))
        {
            DeviceChecks.Realize(window);
            Expect.Equal("Office PC", window.NameText, "the box holds the name the PC has");
            Expect.Equal("Save", window.SaveText, "and the name is saved");
            Expect.Equal(PcNameForm.MaxName, window.NameLimit, "no longer a name than the server keeps");
            Expect.Equal("DESKTOP-7QK2M", window.Placeholder, "an empty box shows the PC's own name");

            // The same name with spaces round it is no change: nobody is asked.
            window.Fill("  Office PC ");
            SshKeyChecks.Await(window.SubmitAsync());
            Expect.True(asked.Count == 0 && window.DialogResult == DialogResult.OK, "a name that did not change closes without asking");
        }

        using (PcNameForm window = new(Office, name => { asked.Add(name); return answer.Task; }))
        {
            DeviceChecks.Realize(window);
            window.Fill("  Study PC ");
            Task submit = window.SubmitAsync();
            Expect.Same(["Study PC"], asked, "the name goes without the spaces round it");
            Expect.True(window.Working && !window.SaveEnabled && !submit.IsCompleted, "while the server is asked the window waits, with its button off");
            Expect.True(!SshKeyChecks.CanBeClosed(window), "and cannot be left");

            answer.SetResult("The name is taken.");
            SshKeyChecks.Await(submit);
            Expect.Equal("The name is taken.", window.ErrorText, "what the server says is shown");
            Expect.True(!window.Working && window.SaveEnabled && window.DialogResult != DialogResult.OK, "the window stays, ready for another try");
            window.Fill("Study PC 2");
            Expect.Equal(string.Empty, window.ErrorText, "typing takes the sentence away");

            answer = new TaskCompletionSource<string?>();
            Task again = window.SubmitAsync();
            answer.SetResult(null);
            SshKeyChecks.Await(again);
            Expect.Same(["Study PC", "Study PC 2"], asked, "the new name is asked");
            Expect.True(window.DialogResult == DialogResult.OK, "a name the server keeps closes the window");
        }
    }

    /// <summary>
    /// The list offers to rename the chosen PC with F2, in the menu of its row, with the button of
    /// its card, and asks for the row it was offered on, this PC included.
    /// </summary>
    public static void TheListOffersTheRenamingOfAPc()
    {
        using DeviceListForm form = new("alice", new FakeScreens(FormChecks.TwoScreens));
        DeviceRow mine = new("mine", "Study PC", true, null, true, null, "204943356", false, null, null, "windows-x64");
        DeviceRow added = new("204943357", "Lab VM", false, null, false, null, "204943357", true, null, null, "windows-x64");
        form.SetDevices([Office, mine, added]);
        DeviceChecks.Realize(form);
        List<string> renamed = [];
        form.RenameRequested += (_, device) => renamed.Add(device.Id);

        form.Choose("office");
        Expect.True(form.RenameButton.Visible && form.RenameButton.Enabled, "the card of a PC has Rename");
        form.Side.PressKey(Keys.F2);
        form.RenameButton.Press();
        form.SelectAndRename("mine");
        Expect.Same(["office", "office", "mine"], renamed, "F2 and the button rename the chosen PC, this PC too");

        // The menu of a row: taken over here instead of popping up.
        ContextMenuStrip? shown = null;
        form.Side.MenuPresenter = menu => { shown = menu; return true; };
        Expect.True(form.Side.RightClick("office") && shown is not null, "a right click opens the menu of the row");
        using (shown)
        {
            ToolStripMenuItem rename = shown!.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Rename");
            Expect.Equal("F2", rename.ShortcutKeyDisplayString, "the menu says the key");
            rename.PerformClick();
        }
        Expect.Equal("office", renamed[^1], "Rename in the menu renames the PC of the row");

        // This PC has Rename but no Connect, and only a PC added by its number has Remove.
        using (ContextMenuStrip own = form.Side.BuildMenu(mine))
        using (ContextMenuStrip other = form.Side.BuildMenu(added))
        {
            Expect.Same(["Rename"], own.Items.OfType<ToolStripMenuItem>().Select(item => item.Text), "this PC is only renamed");
            Expect.Same(["Connect", "Rename", SetupTexts.RemoveFromList], other.Items.OfType<ToolStripMenuItem>().Select(item => item.Text),
                "a PC added by its number can be removed too");
            other.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Rename").PerformClick();
        }
        Expect.Equal(added.Id, renamed[^1], "the menu of another row renames that PC");
    }

    /// <summary>
    /// However narrow the window, the buttons of the card wrap into rows inside the card, and the
    /// card is as tall as they need.
    /// </summary>
    public static void TheButtonsOfTheCardStayInsideIt()
    {
        using DeviceListForm form = new("alice", new FakeScreens(FormChecks.TwoScreens));
        // Online and added by its number: Connect, SSH, Rename and Remove are all shown.
        form.SetDevices([Office with { Added = true }]);
        DeviceChecks.Realize(form);
        form.Choose("office");
        foreach (int width in new[] { 1600, 1200, 1000, form.MinimumSize.Width })
        {
            form.ClientSize = new Size(width, 700);
            form.PerformLayout();
            Expect.True(form.Card.ButtonsInside, $"at {width} px every button of the card is inside it");
            Expect.True(form.Card.Height >= form.Card.HeightFor(form.Card.Width), $"at {width} px the card is as tall as its rows of buttons");
            Expect.Equal(null, form.FirstControlOutside(), $"at {width} px nothing lies outside the window");
        }
        Expect.True(form.CardButtons.SelectMany(row => row).Contains("Rename"), "Rename is among them");
    }
}
