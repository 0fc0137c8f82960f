/*
 * Accepts exactly `keyboard-dump --out <dir>`, then reads every loaded Windows keyboard layout and
 * writes each one as a binary table and as JSON into that directory. Exit code 0 means success, 1
 * means a failure or no loaded layouts, and 2 means the arguments did not match.
 */
using System.ComponentModel;
using Galnevia.Host.Platform.Input;
using Galnevia.Protocol.Session;

namespace Galnevia.Client;

/// <summary>
/// The keyboard-dump command: writes the loaded layouts of this Windows to tables and to JSON.
/// </summary>
/// <remarks>
/// Only the keyboard layouts are read: no window or application is touched. The
/// process takes the parent's console, because its output is the point.
/// </remarks>
internal static class KeyboardDump
{
	/// <summary>
	/// Runs the command and returns its exit code.
	/// </summary>
	public static int Run(string[] args)
	{
		// Exactly three arguments in this order are required; extra or reordered options fall
		// through to the usage text.
		if (args is { Length: 3 } &&
			args[0] == "keyboard-dump" &&
			args[1] == "--out" &&
			!string.IsNullOrWhiteSpace(args[2]))
		{
			return Dump(args[2]);
		}
		Console.Error.WriteLine(
			"Galnevia keyboard-dump --out <dir>  Writes the loaded keyboard layouts to layout tables and JSON.");
		// 2 keeps usage errors apart from the runtime failures, which return 1.
		return 2;
	}

	private static int Dump(string directory)
	{
		try
		{
			// CreateDirectory also creates missing parent folders and returns the folder when it
			// already exists.
			var folder = Directory.CreateDirectory(directory);
			var reader = new WindowsLayoutReader();
			WindowsLayoutReader.GetActiveLayout();
			var layouts = WindowsLayoutReader.GetLoadedLayouts();
			if (layouts.Length == 0)
			{
				Console.Error.WriteLine("Keyboard layout dump failed: no loaded keyboard layouts were found.");
				return 1;
			}
			foreach (var layout in layouts)
			{
				var dump = reader.Read(layout);
				var table = dump.ToTable();
				// Files are named after the layout's Klid, such as windows-<klid>.fvkl and
				// windows-<klid>.json; two layouts with the same Klid would overwrite each other's
				// files.
				var stem = Path.Combine(folder.FullName, "windows-" + dump.Klid);
				File.WriteAllBytes(stem + ".fvkl", table.ToBytes());
				File.WriteAllText(stem + ".json", table.ToJson());
			}
			return 0;
		}
		catch (Exception error) when (
			error is ArgumentException or IOException or UnauthorizedAccessException or Win32Exception
				or InvalidOperationException)
		{
			// Only the listed exception types are turned into exit code 1; any other exception
			// propagates out of Run.
			Console.Error.WriteLine("Keyboard layout dump failed: " + error.Message);
			return 1;
		}
	}
}
