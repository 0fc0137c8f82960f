/*
 * Starts the single executable in one of several modes, picked from the arguments by
 * LaunchModes.Select; any other result opens the windowed client. Each mode sits in its own method
 * marked NoInlining, so its dependencies load only when that mode is chosen. Afterwards most
 * console modes report on stderr if Windows Forms was loaded anyway.
 */
using System.Runtime.CompilerServices;

using Galnevia.Client.Diagnostics;
using Galnevia.Client.Localization;
using Galnevia.Client.Native;
using Galnevia.Client.ThisPc;
using Galnevia.Host.Platform.Input;
using Galnevia.Host.Service;
using Galnevia.Host.Service.Cli;
using Galnevia.Host.Service.Diagnostics;
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Setup.Payload;
using Galnevia.Host.Streamer;
using Galnevia.Payload;

namespace Galnevia.Client;

/// <summary>
/// The one executable that an account and its devices run.
/// <para>
/// The mode it runs in is chosen from the command line: see <see cref="LaunchModes.Select"/>.
/// </para>
/// </summary>
internal static class Program
{
	private static int Main(string[] args)
	{
		// The chosen mode's return value becomes the process exit code.
		return LaunchModes.Select(args) switch
		{
			LaunchMode.Streamer => RunStreamer(args),
			LaunchMode.HostCommand => RunHostCommand(args),
			LaunchMode.Setup => RunSetup(args),
			LaunchMode.Snapshot => RunSnapshot(args),
			LaunchMode.Watch => RunWatch(args),
			LaunchMode.KeyboardDump => RunKeyboardDump(args),
			LaunchMode.Help => PrintHelp(),
			_ => RunWindows(args),
		};
	}

	/// <summary>
	/// NoInlining keeps this method's references out of Main's compiled body, so the snapshot
	/// code's assemblies load only when this mode actually runs.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private static int RunSnapshot(string[] args)
	{
		var exit = SnapshotMode.Run(args);
		// The check runs after the mode finishes, so a Windows Forms load at any point during the
		// snapshot is reported without changing the exit code.
		WarnIfWindowsWereLoaded();
		return exit;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static int RunWatch(string[] args)
	{
		// Unlike the other console modes, this one is not followed by a Windows Forms check.
		return WatchMode.Run(args);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static int RunKeyboardDump(string[] args)
	{
		// The command's whole output is text, so its parent's console
		// takes this process, exactly like the service commands: diagnosing the
		// keyboard has to work without opening a window first.
		NativeMethods.UseParentConsoleWhenNoStreams();
		// The whole argument array is passed on, and KeyboardDump.Run checks again that args[0] is
		// keyboard-dump.
		return KeyboardDump.Run(args);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static int RunStreamer(string[] args)
	{
		// args[1..] drops args[0], so StreamerEntry sees only the arguments after it; with a
		// single argument the slice is empty.
		var exit = StreamerEntry.Run(args[1..]);
		WarnIfWindowsWereLoaded();
		return exit;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static int RunHostCommand(string[] args)
	{
		NativeMethods.UseParentConsoleWhenNoStreams();
		// Main is synchronous, so the async entry is blocked on here; GetResult rethrows the
		// original exception instead of an AggregateException.
		var code = ServiceEntry.RunAsync(args).GetAwaiter().GetResult();
		WarnIfWindowsWereLoaded();
		return code;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static int RunSetup(string[] args)
	{
		// Only the literal setup command attaches the parent console; other arguments that select
		// this mode run without it.
		if (args[0] == "setup")
		{
			NativeMethods.UseParentConsoleWhenNoStreams();
		}
		// The parts are passed as a factory, so the payload source is built only when SetupEntry
		// invokes the delegate.
		var code = SetupEntry.Run(args, CreateSetupParts);
		WarnIfWindowsWereLoaded();
		return code;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static SetupParts CreateSetupParts() =>
		SetupComposition.CreateParts(new DelegatePayloadSource(EmbeddedPayloads.Open, EmbeddedPayloads.Has));

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static int RunWindows(string[] args)
	{
		// The client's strings go out in Windows' own language.
		Tr.SystemLanguage = WindowsLanguage.Read;
		// The client creates the PC services through the setup composition root.
		WindowsMode.CreateThisPcServices = () => ThisPcServices.ForThisMachine(
			SetupComposition.CreateServiceInspector(),
			SetupComposition.CreateSummaryReader(),
			SetupComposition.CreateDisplayProbe(),
			SetupComposition.CreateLauncher(),
			SetupComposition.CreateServiceSwitch());
		// Both static hooks are assigned before WindowsMode.Run so they are in place when it
		// starts; the services factory is a lambda, so nothing is created until it is invoked.
		return WindowsMode.Run(args);
	}

	private static void WarnIfWindowsWereLoaded()
	{
		// Scans the loaded assemblies by simple name; the first match prints one warning and stops
		// the scan.
		foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
		{
			if (assembly.GetName().Name is "System.Windows.Forms")
			{
				// The warning goes to stderr so it does not mix with a mode's regular output on
				// stdout.
				Console.Error.WriteLine("Warning: System.Windows.Forms was loaded in a mode that must not create windows.");
				return;
			}
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static int PrintHelp()
	{
		// Scripts still get the text even from this graphical executable.
		NativeMethods.UseParentConsoleWhenNoStreams();
		// A raw string literal drops the indentation up to its closing quotes, so each help line
		// starts at column zero.
		Console.WriteLine(
			"""
			Galnevia                          The application: sign in, see the devices, connect.
			Galnevia setup [--remove]         Prepares this PC for remote access, or takes that away again.
			Galnevia <host command>           enroll, install, uninstall, run, status, trust, pairs.
			                                 'Galnevia <host command> --help' lists their options.
			Galnevia streamer ...             Started by the service only.
			Galnevia --snapshot <file> [--machine]  Writes what this desktop (and with --machine this PC) looks like into the file.
			Galnevia --watch <process> ...    Started by the window only: watches it from outside.
			Galnevia keyboard-dump --out <dir>  Writes the loaded keyboard layouts to layout tables and JSON.
			""");
		// Separates the list of modes from the options of the windowed client.
		Console.WriteLine();
		Console.WriteLine(
			"""
			Galnevia [--state-dir <directory>] [--client-only] [--no-update] [--tray] [--self-check [--only <text>] [--snapshots <directory>]]
			        [--pointer-check <seconds>]

			  --state-dir <directory>  where client.json, the identity key and the pinned host keys live
			                           (default: %APPDATA%\Galnevia)
			  --client-only            never offer to prepare this PC for remote access: no strip about this PC, no setup.
			                           The same as setting GALNEVIA_CLIENT_ONLY=1
			  --no-update              run this very file: do not put the newest Galnevia of this PC into the application data
			                           and run that, and do not ask the server for a newer build. The same as GALNEVIA_NO_UPDATE=1
			  --tray                   start in the tray, with no window on the screen (what Windows runs when somebody signs in
			                           to a prepared PC); a Galnevia that runs already is left as it is
			  --connect <device id>    connect to that device of the account as soon as the list is there (what an update that
			                           Connect started gives the new version)
			  --self-check             build the windows without showing them, draw a generated picture, print
			                           "self-check ok" and exit with code 0 (1 when a check failed)
			  --only <text>            with --self-check: run only the checks whose name contains the text
			  --snapshots <directory>  with --self-check: also write PNG pictures of the forms (never shown) to the directory
			  --pointer-check <seconds>  for the lab: show a session window with a made-up host for that long and capture the
			                           mouse in it as a session does (in the second quarter of the time the made-up host has
			                           its pointer hidden; Ctrl+Alt+Shift+M works throughout), and print where the pointer
			                           of this PC is and what would have gone to the host. It takes the real pointer: not
			                           for a PC somebody is working at
			""");
		// Printing help always succeeds with exit code 0.
		return 0;
	}
}
