/*
 * Checks the SSH key screens in English: the dialog that names or renames a key, the settings page
 * that lists the keys with the PCs each is attached to, and the card for attaching keys to a
 * chosen PC. Each check builds a form, drives it through its public members, and records the
 * events it raises as strings in a list. That list is then compared in order with what the presses
 * should ask for. CanBeClosed calls the protected OnFormClosing through reflection to see whether
 * a user's close would be cancelled. Await pumps messages until a task ends and then rethrows its
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Diagnostics;
using Galnevia.Client.Localization;
using Galnevia.Client.Sessions;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// The SSH access of the account and of its devices: the box asks for the name before it makes a key, an
/// attachment shows its key under its device's card, and the page of the settings shows the keys of the bank
/// at their names with their owners (U2095/U2097/U2098/U2102/U2103/U2104).
/// </summary>
internal static class SshKeyChecks
{
	// --- the window that makes a key, and the one that renames it ---

	/// <summary>
	/// The name is kept before the files are made, and a name that cannot be kept is refused in the window
	/// that asked for it, with the answer of the keeper (U2104): the window waits with its button off.
	/// </summary>
	public static void TheWindowThatNamesAKey()
	{
		// Every name the window hands to its keeper callback is recorded, so the checks can show
		// what was sent and that nothing was sent for a refused name.
		var asked = new List<string>();
		// Left incomplete so the window can be watched mid-save. A null result means the name was
		// kept, and a string is the error to show.
		var answer = new TaskCompletionSource<string?>();

		using (var window = new SshKeyForm(name => { asked.Add(name); return answer.Task; }))
		{
			DeviceChecks.Realize(window);
			Expect.Equal("Create", window.SaveText, "a new key is made with Create");

			// Only spaces: after trimming nothing is left, so the window refuses on its own
			// without calling the callback.
			window.Fill("   ");
			Await(window.SubmitAsync());
			Expect.Contains(window.ErrorText, "Type a name", "a name of spaces is refused");
			Expect.Equal(0, asked.Count, "and nobody is asked to keep it");

			// Spaces around the name are trimmed before it is sent, so "  Ноутбук MSI " reaches
			// the keeper as "Ноутбук MSI". Typing also clears the earlier error.
			window.Fill("  Ноутбук MSI ");
			Expect.Equal(string.Empty, window.ErrorText, "typing takes the sentence away");

			// Not awaited yet. By the time SubmitAsync returns, the callback has already been
			// called once, and the task waits on the unfinished answer.
			var submit = window.SubmitAsync();
			Expect.Same(new[] { "Ноутбук MSI" }, asked, "the name goes without the spaces round it");
			Expect.True(window.Working && !window.SaveEnabled && !submit.IsCompleted, "while it is kept the window waits, with its button off");
			Expect.True(!CanBeClosed(window), "and cannot be left");

			// A non-null answer is the keeper's refusal; the window shows it word for word and
			// stays open.
			answer.SetResult("The key could not be made.");
			Await(submit);
			Expect.Equal("The key could not be made.", window.ErrorText, "what the keeper says is shown");
			Expect.True(!window.Working && window.SaveEnabled && window.DialogResult != DialogResult.OK,
				"the window stays, ready for another try");

			// A TaskCompletionSource completes only once, so a new one is needed. The callback
			// lambda reads the captured variable, so it picks up the new source.
			answer = new TaskCompletionSource<string?>();
			var accepted = window.SubmitAsync();
			// Null means the name was kept, which sets DialogResult to OK.
			answer.SetResult(null);
			Await(accepted);
			Expect.True(window.DialogResult == DialogResult.OK, "a name that is kept closes the window");
		}

		// Passing an existing key opens the window for renaming: its button reads Save and its
		// name is filled in.
		var key = Snapshots.MadeUpSshKey("0a1b2c3d4e5f", "Ноутбук MSI", "SHA256:Zr4kQ7mYw1xLp9TgVb2HnC8dEa5JfUo3sIiR6yXtKe0",
			DateTimeOffset.Now);
		using (var rename = new SshKeyForm(_ => Task.FromResult<string?>(null), key))
		{
			DeviceChecks.Realize(rename);
			Expect.Equal("Save", rename.SaveText, "a key that is renamed is saved");
			Expect.Equal("Ноутбук MSI", rename.NameText, "and brings its name");
		}
	}

	// --- the page: the keys of the bank, with the PCs each is attached to ---

	/// <summary>
	/// Under the settings every key of the bank has a row of its own, in Russian: each name is on its button,
	/// under it the PCs the key is attached to at their names, and the buttons take and detach and make (U2095/U2102).
	/// The keys are told from outside, as every settings page is (U1543).
	/// </summary>
	public static void ThePageOfTheKeys()
	{
		// A list the page reads through the provider lambda each time it shows the keys, so later
		// changes to it stand for changes made outside.
		var shown = new List<SshKeyShown>(Snapshots.MadeUpSshKeys());
		// what the secure session of a device says for its keys flows over the lists (U2102): the work on
		// the first key is there, a file of a key is gone, and nothing is attached to the third key
		shown[0] = shown[0] with { Uses = [shown[0].Uses[0] with { Busy = true }] };
		shown[1] = shown[1] with { Key = shown[1].Key with { IsLost = true } };

		var settings = new ClientSettings();
		// The provider lambda is the only source of keys for the page, and the view opens directly
		// on the SSH keys page.
		using var view = new SettingsView(settings, new SettingsContext(
			"alice", "0.1.1-dev.1", new FakeCatalogues(), new FakeScreens(FormChecks.TwoScreens),
			null, () => shown, null, null, null, null), SettingsPage.SshKeys);
		DeviceChecks.Realize(view);

		Expect.Equal(3, view.KeyRows.Count, "the page has a row for each key");
		// The print is cut short: only the first twelve characters after "SHA256:" are expected.
		Expect.Equal("ed25519 · SHA256:Zr4kQ7mYw1xL", SshKeyLines.Print(shown[0].Key), "a row prints the algorithm and the start of the print");
		Expect.True(view.KeyRows[1].Key.IsLost && SshKeyLines.Print(shown[1].Key).EndsWith("the file of the key is gone", StringComparison.Ordinal),
			"a key whose file is gone says so");
		Expect.Same(new[] { "DESKTOP-A1B2C3D · devuser", "QA-VM · tester" },
			view.KeyRows[1].UseRows.Select(row => row.Use.Line), "under a key each PC it is attached to has a line with the account");
		Expect.True(view.KeyRows[2].UseRows.Count == 0
			&& SshKeyLines.AttachedTo(shown[2]) == "Not attached to any PC", "a key attached to none has no line and says so");
		// A row grows with its attachment lines: the second key has two and the third none.
		Expect.True(view.KeyRows[1].Height > view.KeyRows[2].Height, "and a key with PCs is taller for their lines");
		// The busy use set above turns off the first key's detach button; the second key's first
		// use is not busy, so its button stays on.
		Expect.True(!view.KeyRows[0].UseRows[0].DetachButton.Enabled && view.KeyRows[1].UseRows[0].DetachButton.Enabled,
			"while a PC works on its keys the key cannot be detached from it");

		var requests = new List<string>();
		view.RenameKeyRequested += (_, key) => requests.Add("rename " + key.Name);
		view.RemoveKeyRequested += (_, key) => requests.Add("remove " + key.Name);
		// The event carries both the key and the chosen use. Its device id is expected as "qa-vm",
		// while the line above shows "QA-VM", so the id and the shown line are separate values.
		view.DetachKeyRequested += (_, chosen) => requests.Add("detach " + chosen.Key.Name + " from " + chosen.Use.DeviceId + " for " + chosen.Use.Account);
		view.NewKeyRequested += (_, _) => requests.Add("new");

		// The presses happen in this order, and the expected request list depends on it.
		view.KeyRows[0].RenameButton.Press();
		view.KeyRows[2].RemoveButton.Press();
		view.KeyRows[1].UseRows[1].DetachButton.Press();
		// The New key button belongs to no row, so it is found by its text among all descendants;
		// Single fails if there is none or more than one.
		FormChecks.Descendants(view).OfType<ThemedButton>().Single(button => button.Text == "New key").Press();
		Expect.Same(new[] { "rename Ноутбук MSI", "remove Рабочий ключ", "detach Агент на ubuntu-work from qa-vm for tester", "new" },
			requests, "the buttons of the page ask for what they say");

		view.SetKeysStatus("The files of the key cannot be deleted.");
		Expect.Equal("The files of the key cannot be deleted.", view.KeysStatus, "what went wrong is said under the button");
		// Null clears the status to an empty string.
		view.SetKeysStatus(null);
		Expect.Equal(string.Empty, view.KeysStatus, "and goes");

		// the page shows the bank anew every time it is opened (U1536): what changed outside appears then
		shown.RemoveAt(0);
		view.ShowSshKeys();
		Expect.Equal(2, view.KeyRows.Count, "the page shows the bank anew");
		Expect.True(!view.SaysNoKeys, "with keys it does not say that there are none");

		shown.Clear();
		view.ShowSshKeys();
		Expect.Equal(0, view.KeyRows.Count, "an empty bank has no rows");
		Expect.True(view.SaysNoKeys, "and says how to make a key");
	}

	/// <summary>
	/// A Windows account of the device that answered lends its account to a key (U2095): the card sits under its
	/// card, says whose account goes in and has the attach and detach buttons.
	/// </summary>
	public static void TheCardUnderTheCardOfAPc()
	{
		// Only the key records are needed. The first two get attached below and the third stays
		// unattached, so the offered list can be checked.
		var keys = Snapshots.MadeUpSshKeys().Select(shown => shown.Key).ToArray();
		var one = keys[0];
		var two = keys[1];
		var unused = keys[2];

		using var window = new DeviceListForm("alice", new FakeScreens(FormChecks.TwoScreens), FormChecks.MadeUpCatalogues());
		// Three PCs: an online one of this account, an offline one last seen three hours ago, and
		// an online one of another account with a number.
		window.SetDevices(
		[
			// this account, online at Windows: the card is there to use
			new DeviceRow("on", "Office PC", true, null, false, null, null, false, null, null, "windows-x64"),
			// this account, but not connected: the card is there too, off, with the last seen time (U2098)
			new DeviceRow("off", "Basement PC", false, DateTimeOffset.UtcNow.AddHours(-3), false, null, null, false, null, null, "windows-x64"),
			// another account: an online PC of another account still gives keys back and takes new ones (U2098)
			new DeviceRow("other", "Kolya's PC", true, null, false, null, "482913658", true, null, null, "windows-x64"),
		]);
		DeviceChecks.Realize(window);
		window.Choose("on");

		var card = window.SshAccessPart;
		// Called with the bank, the attached keys, the working flag and an error hint. With
		// nothing attached, the card names the account signed in to Windows.
		window.SetSshKeys(keys, [], false, null, null);
		Expect.Equal("the one signed in to Windows", card.AccountText, "with no key attached the account is the one signed in at the PC");
		Expect.Equal(0, card.Rows.Count, "and there are no rows");
		Expect.True(card.Available && card.AttachButton.Enabled && !card.Busy, "an online PC of the account takes a key");

		using (var list = card.CreateList())
		{
			// the three keys of the bank, the new one and the bank itself
			Expect.Equal(5, list.Items.Count, "the list offers the three keys, a new key and the bank");
		}

		// The card's account comes from the first attached key. The second key's different account
		// is appended to its row after " · ".
		window.SetSshKeys(keys, [new SshAttachedKey(one, "alice"), new SshAttachedKey(two, "bob")], false, null, null);
		Expect.Equal("alice", card.AccountText, "the account is the one of the first key attached");
		Expect.Equal(2, card.Rows.Count, "each key attached has a row");
		Expect.Equal(SshKeyLines.ShortPrint(one), card.Rows[0].Line, "a row says the print of its key");
		// a key that lets in other accounts says whose
		Expect.Equal(SshKeyLines.ShortPrint(two) + " · bob", card.Rows[1].Line, "a key that lets in another account says which");

		using (var list = card.CreateList())
		{
			// the keys not attached yet, the new one and the bank
			Expect.True(list.Items.Count == 3 && list.Items[0].Key == unused,
				"the list offers only the keys not attached yet, a new key and the bank");
		}

		var asked = new List<string>();
		window.AttachSshKeyRequested += (_, key) => asked.Add("attach " + key.Name);
		window.DetachSshKeyRequested += (_, key) => asked.Add("detach " + key.Name);
		window.NewSshKeyRequested += (_, _) => asked.Add("new");
		window.ManageSshKeysRequested += (_, _) => asked.Add("manage");

		// Picks and presses only raise events. The rows change only when SetSshKeys is called
		// again.
		card.Pick(new SshKeyListItem(SshKeyListAction.Key, unused));
		card.Pick(new SshKeyListItem(SshKeyListAction.New, null));
		card.Pick(new SshKeyListItem(SshKeyListAction.Manage, null));
		card.Rows[1].DetachButton.Press();
		Expect.Same(new[] { "attach Рабочий ключ", "new", "manage", "detach Агент на ubuntu-work" },
			asked, "a key picked, a new key, the bank and a detach are asked for");
		Expect.Equal(2, card.Rows.Count, "and the rows stay as they were");

		window.SetSshKeys(keys, [new SshAttachedKey(one, "alice")], busy: true, null, null);
		Expect.True(card.Busy && !card.AttachButton.Enabled
			&& card.Rows.All(row => !row.DetachButton.Enabled), "while the PC works the buttons are off");

		window.SetSshKeys(keys, [new SshAttachedKey(one, "alice")], busy: false, null, null);
		Expect.True(!card.Busy && card.AttachButton.Enabled
			&& card.Rows.All(row => row.DetachButton.Enabled), "and on again");

		const string noAccount = "Nobody is signed in to Windows at the PC, so there is no account to give the key to.";
		window.SetSshKeys(keys, [], false, null, null);
		// Measured at a width of 400 with no hint, so the error line set next must add height.
		var before = card.Card.HeightFor(400);
		window.SetSshKeys(keys, [], false, noAccount, null);
		Expect.True(card.Card.Hint == noAccount && card.Card.HintIsError, "what went wrong stands in red under the card");
		Expect.True(card.Card.HeightFor(400) > before, "the card is taller by the line");
		// The hint does not stay: any later call with a null hint clears it and its red state.
		window.SetSshKeys(keys, [], false, null, null);
		Expect.True(card.Card.Hint.Length == 0 && !card.Card.HintIsError, "the next answer takes the line away");
		// One key is attached again before switching PCs, so each PC below has a row whose detach
		// button can be checked.
		window.SetSshKeys(keys, [new SshAttachedKey(one, "alice")], busy: false, null, null);

		// An offline PC makes the card unavailable, and both attach and detach are off even with a
		// key attached.
		window.Choose("off");
		window.SetSshKeys(keys, [new SshAttachedKey(one, "alice")], busy: false, null, null);
		Expect.True(!card.Available && !card.AttachButton.Enabled && !card.Rows[0].DetachButton.Enabled,
			"a PC that is not online takes no key and gives none back");

		window.Choose("other");
		window.SetSshKeys(keys, [new SshAttachedKey(one, "alice")], busy: false, null, null);
		Expect.True(card.Available && card.AttachButton.Enabled && card.Rows[0].DetachButton.Enabled,
			"an online PC of another account takes and gives back keys");

		// No new SetSshKeys call here: the card must work out its state from the chosen row at
		// once.
		window.Choose("on");
		Expect.True(card.Available && card.AttachButton.Enabled && card.Rows.All(row => row.DetachButton.Enabled),
			"an online PC of the account does, as soon as it is chosen");
	}

	// --- helpers ---

	internal static bool CanBeClosed(Form window)
	{
		// Starts as a user close that is not cancelled; a handler that refuses it sets Cancel.
		var args = new FormClosingEventArgs(CloseReason.UserClosing, false);
		// OnFormClosing is protected, so it is reached through reflection. This asks the form
		// whether it would close without really closing it.
		typeof(Form).GetMethod("OnFormClosing", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(window, [args]);
		return !args.Cancel;
	}

	internal static void Await(Task task)
	{
		// Pumps messages for up to 15000 ms so continuations posted to the UI thread can run;
		// GetResult then rethrows any failure of the task.
		Pump.Until(() => task.IsCompleted, "an operation to end", 15000);
		task.GetAwaiter().GetResult();
	}
}
