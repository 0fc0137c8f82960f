/*
 * Checks, with the interface switched to Russian, two things about a PC added by number. The SSH
 * tunnel window counts down while the person at the PC is asked, and falls back to its connecting
 * line. Such a PC does not offer the foreign-keys list on its card, while a separate window lists
 * another account's keys through a fake link and can take one away. InRussian wraps each check: it
 * switches the language, clears the record of untranslated lines, runs the check, fails if any
 * line had no Russian text, and always restores the earlier language. ForeignLink counts list
 * calls, keeps the entry taken away and notes its disposal, so the checks can see what the window
 * asked for.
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

/// <summary>
/// A PC added by number is asked for the keys of its owner's accounts at their names, and says that to the
/// person (U2105): the window that waits for the answer has a Russian page, and so does a key of
/// another account on the window with the keys of this account.
/// </summary>
internal static class SshByNumberChecks
{
	// --- the window that waits: the countdown is on the screen, in a Russian page ---

	/// <summary>Asking the person at the PC keeps being told on the window with the slider too.</summary>
	public static void TunnelWaitInRussian() => InRussian(() =>
	{
		// The PC name given here must appear inside the status sentence, since the expectations
		// below compare the whole text.
		using var form = new SshTunnelForm("Офисный ПК");
		DeviceChecks.Realize(form);

		// Seven seconds makes the first line end in 7; the countdown then works down from it in
		// whole seconds.
		form.ShowAsking(TimeSpan.FromSeconds(7));
		Expect.Equal("Ждём, пока человек у Офисный ПК разрешит SSH-подключение: 7 с.", form.StatusText,
			"the window tells who is asked and how long");

		// The 10000 ms limit is longer than the 7 seconds asked for, so at least one tick of the
		// timer has to change the line before it runs out.
		Pump.Until(() => form.StatusText != "Ждём, пока человек у Офисный ПК разрешит SSH-подключение: 7 с.",
			"the countdown to move", 10000);
		Expect.Contains(form.StatusText, "разрешит SSH-подключение:", "the timer updates the same line");

		// A zero span ends the asking, and the status goes back to the connecting line the form
		// shows otherwise.
		form.ShowAsking(TimeSpan.Zero);
		Expect.Equal("Подключение...", form.StatusText, "zero puts the linking line back");
	});

	// --- the keys of a PC added by number, at their names ---

	/// <summary>The window for another account's keys: its title names the PC, its rows have the account.</summary>
	public static void ForeignKeysInRussian() => InRussian(() =>
	{
		using (var list = new DeviceListForm("alice", new FakeScreens(FormChecks.TwoScreens), FormChecks.MadeUpCatalogues()))
		{
			// The two rows differ in id and in the eighth argument; the choices below show that
			// this argument decides whether the foreign-keys list is offered.
			list.SetDevices(
			[
				new DeviceRow("own", "Офисный ПК", true, null, false, null, null, false, null, null, "windows-x64"),
				new DeviceRow("482913657", "Другой ПК", true, null, false, null, null, true, null, null, "windows-x64"),
			]);
			DeviceChecks.Realize(list);

			list.Choose("own");
			Expect.True(list.SshAccessPart.ForeignShown, "a PC of this account offers the list");

			list.Choose("482913657");
			Expect.True(!list.SshAccessPart.ForeignShown, "a PC added by number does not offer the list");

			// The empty link checks the empty-answer text, and the same instance is kept so its
			// disposal can be checked after the window's using block.
			var empty = new ForeignLink(Array.Empty<SshKeyListEntry>());
			using (var window = new ForeignSshKeysForm("Офисный ПК"))
			{
				Expect.Equal("Galnevia — ключи других учётных записей на Офисный ПК", window.Text, "the Russian title names the PC");
				Expect.Equal("Подключение...", window.StatusText, "the first line before the list arrives");

				// RunAsync takes a factory for the link and is awaited synchronously, so the
				// answer has been shown before the rows are counted.
				window.RunAsync(_ => Task.FromResult<IForeignSshKeysLink>(empty)).GetAwaiter().GetResult();
				Expect.Equal(0, window.Lines.Count, "there are no rows for an empty answer");
				Expect.Equal("К этому ПК не привязан ни один ключ другой учётной записи.", window.StatusText,
					"the empty list is explained");
			}
			// Checked after the using block ends: disposing the window must dispose the link it
			// got from the factory.
			Expect.True(empty.Disposed, "closing the window closes the link");

			var entries = SampleEntries();
			var link = new ForeignLink(entries);
			using (var window = new ForeignSshKeysForm("Офисный ПК"))
			{
				window.RunAsync(_ => Task.FromResult<IForeignSshKeysLink>(link)).GetAwaiter().GetResult();

				Expect.Equal(2, window.Lines.Count, "both keys have rows");
				// Zip pairs each entry with the row at the same index, so the window must keep the
				// order of the answer.
				foreach (var (entry, line) in entries.Zip(window.Lines))
				{
					Expect.True(SshPublicKeyLine.TryParse(entry.PublicKey, out var key), "the made-up public key can be read");
					// Local time, short date and the current culture, as the window formats it, so
					// the expected row follows the machine's settings.
					var attached = entry.AttachedAt.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture);
					Expect.Equal($"{entry.Account} с {entry.Client}: {key.Type} {key.Fingerprint} «{entry.Comment}», для {entry.User}, {attached}",
						line, "the row says whose key this is and what it lets in");
				}

				// The fake removes the first entry, and the window must list again: Lists goes
				// from 1 to 2 and one row remains, naming the second key.
				window.TakeAwayAsync(entries[0]).GetAwaiter().GetResult();
				Expect.Equal(entries[0], link.Taken, "take away asks for this Windows account and key");
				Expect.Equal(2, link.Lists, "the list is read again after a key is taken away");
				Expect.Equal(1, window.Lines.Count, "the other key stays");
				Expect.Contains(window.Lines[0], entries[1].Comment, "the remaining row names the other key");
			}
		}
	});

	/// <summary>
	/// Two made-up entries that differ in account, key, comment, owner, client and day, so every
	/// field of a row can be told apart.
	/// </summary>
	internal static SshKeyListEntry[] SampleEntries()
	{
		var attached = new DateTimeOffset(2026, 11, 23, 12, 0, 0, TimeSpan.Zero);
		return
		[
			new SshKeyListEntry("alice", "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIK4Vt3n5Y1xhnXzQj6bq9eQhG0pWcpz5Rxl1VtKQ4J2C",
				"Домашний ноутбук", "Анна", "Ноутбук", attached),
			new SshKeyListEntry("tester", "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIGq5m3Jr7KaQ6o1Q6U3ZtP0yq3n1eF2fV3Ew4qkR8ZxD",
				"Ключ для проверки", "Борис", "Рабочий ПК", attached.AddDays(1)),
		];
	}

	private static void InRussian(Action check)
	{
		// Kept so that the finally block restores it even when the check throws.
		var language = Tr.Language;
		Tr.Use(UiLanguage.Russian);
		// Only lines looked up during this check should count as untranslated.
		Tr.ForgetMisses();
		try
		{
			check();
			// The missed lines are joined into the message, so a failing run names them.
			Expect.Equal(0, Tr.Misses.Count, "all the lines have Russian: " + string.Join(", ", Tr.Misses));
		}
		finally
		{
			Tr.Use(language);
		}
	}

	/// <summary>The keys of an account as a PC of another account answers for them.</summary>
	internal sealed class ForeignLink : Galnevia.Client.Sessions.IForeignSshKeysLink
	{
		private readonly List<SshKeyListEntry> _entries;

		public ForeignLink(IReadOnlyList<SshKeyListEntry> entries)
		{
			// A private copy, so TakeAwayAsync can remove from it without changing the caller's
			// array, which the check still indexes afterwards.
			_entries = entries.ToList();
		}

		public int Lists { get; private set; }

		public SshKeyListEntry? Taken { get; private set; }

		public bool Disposed { get; private set; }

		public Task<SshKeyListResult> ListAsync(CancellationToken cancellationToken)
		{
			Lists++;
			// Each answer is a fresh copy of the current entries, so a later removal does not
			// change a result already handed out.
			return Task.FromResult(new SshKeyListResult(SshKeysStatus.Done, string.Empty, [.. _entries]));
		}

		public Task<SshKeysResult> TakeAwayAsync(SshKeyListEntry entry, CancellationToken cancellationToken)
		{
			Taken = entry;
			// After this, the next ListAsync answers without the entry.
			_entries.Remove(entry);
			return Task.FromResult(new SshKeysResult(SshKeysStatus.Done, entry.User, string.Empty, []));
		}

		public ValueTask DisposeAsync()
		{
			Disposed = true;
			return ValueTask.CompletedTask;
		}
	}
}
