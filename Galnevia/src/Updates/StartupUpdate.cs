/*
 * The update of this user's Galnevia at start and while the windows run. Every start runs the copy
 * in the application data (AppCopy): a start of another file makes the newest file the copy and
 * hands over to it (Bootstrap). The copy asks the update server for a newer build of its channel;
 * a newer one is downloaded beside the copy, with a window that says how far it is, and started
 * with --finish-update: the new build waits for the old process to end, writes itself over the
 * copy and hands over to it, with the arguments this start had. The running windows do the same
 * when they learn of a newer build (UpdateRunningWindows). What happens is written to update.log
 * beside the copy.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;
using Galnevia.Protocol.Rest;
using Galnevia.Updates;

namespace Galnevia.Client.Updates;

/// <summary>The update of this file at start and of the running windows.</summary>
internal static partial class StartupUpdate
{
    /// <summary>Set to 1 or true, the program does not update itself (as <c>--no-update</c>).</summary>
    public const string OffVariable = "GALNEVIA_NO_UPDATE";

    /// <summary>How long a new build waits for the process it replaces to end before it writes over the copy.</summary>
    private static readonly TimeSpan EndWait = TimeSpan.FromSeconds(30);

    /// <summary>The arguments this start was given, without the values it gives itself; what any update starts the next build with.</summary>
    private static IReadOnlyList<string> _forwarded = [];

    /// <summary>
    /// The server updates come from: the built-in server, or the one the settings signed in to last. Null until
    /// <see cref="Run"/> found one, and so for a start that does not update.
    /// </summary>
    public static Uri? Server { get; private set; }

    /// <summary>Whether this process updates itself: it is the copy, and it runs with an update server.</summary>
    public static bool UpdatesItself => Server is not null && AppCopy.SamePath(Environment.ProcessPath, AppCopy.Executable);

    /// <summary>Whether the environment turns updating off.</summary>
    public static bool IsOff(Func<string, string?> environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        var value = environment(OffVariable)?.Trim();
        return value is not null && (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether a name is one a downloaded build is given: <c>Galnevia-&lt;version&gt;.exe</c>, with no folder.</summary>
    public static bool IsFileName(string? name)
    {
        if (name is null || FileNamePattern().Match(name) is not { Success: true } match)
        {
            return false;
        }

        return BuildVersion.TryParse(match.Groups[1].Value, out _);
    }

    /// <summary>
    /// The arguments for the next build of these windows: without <c>--tray</c> and without the connection this
    /// start was asked to make, and with <c>--tray</c> once when the windows are in the tray.
    /// </summary>
    public static IReadOnlyList<string> WithTray(IEnumerable<string> args, bool inTray)
    {
        ArgumentNullException.ThrowIfNull(args);
        var result = new List<string>();
        var list = args.ToList();
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i] == "--tray")
            {
                continue;
            }
            if (list[i] == "--connect")
            {
                i++;
                continue;
            }
            result.Add(list[i]);
        }
        if (inTray)
        {
            result.Add("--tray");
        }
        return result;
    }

    /// <summary>
    /// The update at start, before the windows: a start of a file other than the copy hands over to the copy,
    /// made from the newest file first; the copy asks the server for a newer build and hands over to it.
    /// </summary>
    public static StartupOutcome Run(IReadOnlyList<string> forwarded, string stateDirectory)
    {
        ArgumentNullException.ThrowIfNull(forwarded);
        _forwarded = forwarded.ToList();
        var self = Environment.ProcessPath;
        if (self is null)
        {
            return StartupOutcome.Continue;
        }

        var copy = AppCopy.Executable;
        var handedOver = Environment.GetEnvironmentVariable(AppCopy.HandedOverVariable) == "1";
        Environment.SetEnvironmentVariable(AppCopy.HandedOverVariable, null);
        var installed = Installed();
        var decision = Bootstrap.Decide(self, BuildVersion.OfThisProcess(),
            copy, File.Exists(copy) ? BuildVersion.OfFile(copy) : null,
            installed, installed is null ? null : BuildVersion.OfFile(installed), handedOver);
        Log($"start of '{self}': {decision.Kind} ({decision.Why})");
        switch (decision.Kind)
        {
            case BootstrapKind.CopyThenHandOver when decision.Source is { } source:
                if (Bootstrap.TryInstall(source, copy, Log) && Bootstrap.TryHandOver(copy, _forwarded, Log))
                {
                    return StartupOutcome.HandedOver;
                }
                break;
            case BootstrapKind.HandOver:
                if (Bootstrap.TryHandOver(copy, _forwarded, Log))
                {
                    return StartupOutcome.HandedOver;
                }
                break;
        }

        // Only the copy updates itself; any other file runs as it is.
        if (!AppCopy.SamePath(self, copy))
        {
            return StartupOutcome.Continue;
        }

        Bootstrap.RemoveWhatWasSetAside(copy, self);
        Server = ServerFor(stateDirectory);
        if (Server is null)
        {
            return StartupOutcome.Continue;
        }

        var newer = Latest(CancellationToken.None).GetAwaiter().GetResult();
        return newer is null ? StartupOutcome.Continue : DownloadAndHandOver(newer, _forwarded, showWindow: true);
    }

    /// <summary>
    /// The end of an update, in the new build: waits for the process it replaces, writes this file over the copy,
    /// and hands over to the copy with the arguments the windows had.
    /// </summary>
    public static StartupOutcome Finish(string target, int? after, IReadOnlyList<string> forwarded)
        => Environment.ProcessPath is { } self
            ? Finish(self, target, after, forwarded, AppCopy.Executable, (path, args) => Bootstrap.TryHandOver(path, args, Log))
            : StartupOutcome.Continue;

    /// <summary>
    /// <see cref="Finish(string, int?, IReadOnlyList{string})"/> with its parts given: <paramref name="self"/> is
    /// written over <paramref name="target"/>, which must be the copy, and <paramref name="start"/> hands over.
    /// </summary>
    public static StartupOutcome Finish(string self, string target, int? after, IReadOnlyList<string> forwarded,
        string copyPath, Func<string, IReadOnlyList<string>, bool> start)
    {
        ArgumentNullException.ThrowIfNull(forwarded);
        ArgumentNullException.ThrowIfNull(start);
        // Only the copy is ever written: a request to write anything else is nobody's to make.
        if (!AppCopy.SamePath(target, copyPath))
        {
            Log($"asked to write '{target}', which is not the copy '{copyPath}'; nothing is written");
            return StartupOutcome.Continue;
        }

        if (after is { } pid)
        {
            WaitForEnd(pid);
        }

        if (!Bootstrap.TryInstall(self, copyPath, Log))
        {
            return StartupOutcome.Continue;
        }

        Log($"'{self}' is the copy now");
        return start(copyPath, forwarded) ? StartupOutcome.HandedOver : StartupOutcome.Continue;
    }

    /// <summary>The installed file when it is newer than this process, the one to move to; else null.</summary>
    public static string? InstalledIfNewer()
    {
        var installed = Installed();
        return installed is not null && BuildVersion.OfFile(installed) is { } version && version.IsNewerThan(BuildVersion.OfThisProcess())
            ? installed
            : null;
    }

    /// <summary>The newest build of this program's channel on the server when it is newer than this process; else null.</summary>
    public static async Task<BuildVersion?> NewerBuildOutAsync(CancellationToken cancellationToken)
    {
        if (InstalledIfNewer() is { } installed)
        {
            return BuildVersion.OfFile(installed);
        }

        return (await Latest(cancellationToken).ConfigureAwait(true)) is { } info ? BuildVersion.Parse(info.Version) : null;
    }

    /// <summary>
    /// Moves the running windows to a newer build: the installed file when it is newer, else the newest build of
    /// the server, downloaded first. The next build starts with the arguments of this start and <paramref name="args"/>,
    /// in the tray when these windows are.
    /// </summary>
    public static StartupOutcome UpdateRunningWindows(bool inTray, IReadOnlyList<string>? args = null)
    {
        IReadOnlyList<string> next = [.. WithTray(_forwarded, inTray), .. args ?? []];
        if (InstalledIfNewer() is { } installed)
        {
            return StartFinishing(installed, next) ? StartupOutcome.HandedOver : StartupOutcome.Continue;
        }

        if (Server is null)
        {
            return StartupOutcome.Continue;
        }

        var newer = Latest(CancellationToken.None).GetAwaiter().GetResult();
        return newer is null ? StartupOutcome.Continue : DownloadAndHandOver(newer, next, showWindow: true);
    }

    /// <summary>The installed Galnevia, when there is one.</summary>
    private static string? Installed()
    {
        var installed = Galnevia.Host.Service.Setup.SetupLayout.InstalledExecutable;
        return File.Exists(installed) ? installed : null;
    }

    /// <summary>The server to ask: the built-in one, else the one the settings of this state directory name.</summary>
    private static Uri? ServerFor(string stateDirectory)
    {
        var text = BuiltInServer.Url.Length > 0 ? BuiltInServer.Url : new ClientSettingsStore(stateDirectory).Load().ServerUrl;
        return Uri.TryCreate(text, UriKind.Absolute, out var server) && (server.Scheme == Uri.UriSchemeHttps || server.Scheme == Uri.UriSchemeHttp)
            ? server
            : null;
    }

    /// <summary>The server's newest build of this program's channel when it is newer than this process; null otherwise or on any failure.</summary>
    private static async Task<UpdateInfo?> Latest(CancellationToken cancellationToken)
    {
        if (Server is not { } server || BuildVersion.OfThisProcess() is not { } running)
        {
            return null;
        }

        try
        {
            using var client = new UpdateClient(server);
            var info = await client.GetLatestAsync(running.Channel, cancellationToken).ConfigureAwait(false);
            return info is not null && BuildVersion.Parse(info.Version) is { } version && version.IsNewerThan(running)
                && IsFileName(info.FileName)
                ? info
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or UpdateVerificationException or OperationCanceledException
            or IOException or InvalidOperationException)
        {
            Log($"the server was not asked about a newer build: {ex.Message}");
            return null;
        }
    }

    /// <summary>Downloads the build beside the copy, with the update window on the screen, and starts it to finish the update.</summary>
    private static StartupOutcome DownloadAndHandOver(UpdateInfo info, IReadOnlyList<string> next, bool showWindow)
    {
        var target = Path.Combine(AppCopy.Directory, info.FileName);
        var version = BuildVersion.Parse(info.Version)!;
        Log($"downloading {version.Short} to '{target}'");
        Exception? failure = null;
        using (var window = showWindow ? new UpdateForm(version.Short) : null)
        {
            // The handle is made here, so the download's reports from other threads reach the window's thread.
            _ = window?.Handle;
            var download = Task.Run(async () =>
            {
                Directory.CreateDirectory(AppCopy.Directory);
                using var client = new UpdateClient(Server!);
                IProgress<UpdateProgress> progress = new Progress<UpdateProgress>(step => window?.ShowProgress(step));
                await client.DownloadResumingAsync(version.Channel, info, target, progress).ConfigureAwait(false);
            });
            download.ContinueWith(done =>
            {
                failure = done.Exception?.GetBaseException();
                if (failure is null) window?.Finish(); else window?.Fail(failure.Message);
            }, TaskScheduler.Default);
            if (window is not null)
            {
                StartupSplash.Hide();
                window.ShowDialog();
            }
            try
            {
                download.Wait();
            }
            catch (AggregateException ex)
            {
                failure ??= ex.GetBaseException();
            }
        }

        if (failure is not null)
        {
            Log($"the download of {version.Short} failed: {failure.Message}");
            return StartupOutcome.Continue;
        }

        return StartFinishing(target, next) ? StartupOutcome.HandedOver : StartupOutcome.Continue;
    }

    /// <summary>Starts a new build to finish the update once this process has ended.</summary>
    private static bool StartFinishing(string build, IReadOnlyList<string> next)
    {
        var args = new List<string> { "--finish-update", AppCopy.Executable, "--after", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) };
        args.AddRange(next);
        var start = new ProcessStartInfo(build) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(build) ?? string.Empty };
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        try
        {
            using var process = Process.Start(start);
            if (process is null)
            {
                return false;
            }
            Log($"'{build}' finishes the update (process {process.Id})");
            SingleWindows.LetComeForward(process.Id);
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Log($"'{build}' could not be started: {ex.Message}");
            return false;
        }
    }

    /// <summary>Waits a while for a process to end; one that is gone already has.</summary>
    private static void WaitForEnd(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            if (!process.WaitForExit(EndWait))
            {
                Log($"process {processId} has not ended in {EndWait.TotalSeconds:0} s");
            }
        }
        catch (ArgumentException)
        {
            // Not running any more.
        }
    }

    /// <summary>Appends a line to update.log beside the copy; a log that cannot be written is done without.</summary>
    private static void Log(string line)
    {
        try
        {
            Directory.CreateDirectory(AppCopy.Directory);
            File.AppendAllText(Path.Combine(AppCopy.Directory, AppCopy.LogName),
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} [{Environment.ProcessId}] {line}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    [GeneratedRegex(@"^Galnevia-([0-9A-Za-z.+\-]+)\.exe$", RegexOptions.CultureInvariant)]
    private static partial Regex FileNamePattern();
}
