/*
 * Parses the command line and hands each command to a handler, which writes its report to the
 * environment's output and error writers and returns exit code 0, 1 or 2. Enrollment first gets a
 * password or one-time code from a file, the standard input, an argument or an environment
 * variable. When elevated, it secures the data directory, and it reports any configuration it
 * replaced. Installation requires elevation and runs in a fixed order: data directory, SAS policy,
 * event source, crash dumps, service registration, display watchdog, optional components, graphics
 * profile, card-choice key, and an optional start. Status combines the service control manager's
 * state with the status file the supervisor writes, and counts the supervisor as alive only while
 * that file is fresh and its process still runs. All console, clock, setup and service-control
 * access goes through the AppEnvironment passed in.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Security;
using Galnevia.Host.Runtime;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Cli;

/// <summary>
/// The command line of the service executable: enrolling, installing the Windows service, running the supervisor,
/// and showing what it does. The hosting — the console, the running directory, the Windows service control — is
/// <see cref="AppEnvironment"/>.
/// </summary>
public static partial class ServiceApp
{
    /// <summary>The Windows service: its real name, its display name, its description.</summary>
    public const string ServiceName = "GalneviaHost";

    /// <summary>The service's display name.</summary>
    public const string ServiceDisplayName = "Galnevia Host";

    /// <summary>The service's description.</summary>
    public const string ServiceDescription =
        "Keeps the Galnevia remote desktop streamer running in the console session.";

    /// <summary>
    /// Returned when the command did what was asked.
    /// </summary>
    public const int ExitOk = 0;
    /// <summary>
    /// Returned when the command was understood but did not succeed, including a status that finds
    /// no running supervisor.
    /// </summary>
    public const int ExitFailed = 1;
    /// <summary>
    /// Returned when the command line cannot be parsed, or when an enrollment password or code has
    /// no usable source.
    /// </summary>
    public const int ExitUsage = 2;

    /// <summary>
    /// Printed to the error writer after a parse error, and to the output writer when a parsed
    /// command matches no case of the dispatch.
    /// </summary>
    private const string Usage =
        "Galnevia.Host.Service <command> [options]\n" +
        "\n" +
        "  enroll     --server <url> --user <name> [--name <device name>] [--password-file <path>]\n" +
        "             --server <url> --code <code|-> [--name <device name>]\n" +
        "             Makes this PC a device of the account.\n" +
        "             With --user, on a server that keeps accounts of its own: the password is read from\n" +
        "             the file (its first line) or from the environment variable GALNEVIA_PASSWORD.\n" +
        "             With --code, on any server: a one-time code that a signed-in person asked the server for.\n" +
        "             --code - reads it from the standard input; with neither --user nor --code the environment\n" +
        "             variable GALNEVIA_ENROLL_CODE is used. That way the code need not be on a command line.\n" +
        "             A PC that is enrolled already gets a new device and its configuration is replaced;\n" +
        "             the old device stays on the account until it is removed there.\n" +
        "  install    [--start]   Registers the Windows service GalneviaHost (LocalSystem, automatic start).\n" +
        "  uninstall              Stops and removes the service. The data directory is kept.\n" +
        "  run                    Runs the supervisor: as the service, or in a console for debugging.\n" +
        "  status                 Prints what the service last reported.\n" +
        "  trust list             Shows the trusted accounts and the accounts that asked or connected to this PC.\n" +
        "  trust add <row | account key prefix> --scope device|account [--client <client key prefix>] [--windows-user <name>] [--yes]\n" +
        "                         Trusts a device that asked or connected, or its whole account. The Windows user defaults to the console user.\n" +
        "  trust remove <row | account key prefix> [--scope device|account] [--client <client key prefix>] [--yes]\n" +
        "                         By key, give the scope and, for a device, its client key prefix. An account key prefix needs at least eight characters.\n" +
        "                         With --yes, give an account key prefix for either command.\n" +
        "  pairs list             Shows the pairs of the accounts of Windows of this PC with accounts of Galnevia that own it:\n" +
        "                         while one counts, its account of Galnevia opens that account of Windows without its password.\n" +
        "  pairs remove <key>:<end of SID> [--yes]\n" +
        "                         Removes one pair, named as pairs list shows it: the start of the account key and the end of the SID.\n" +
        "\n" +
        "  --data <dir>           Data directory for any command (default: C:\\ProgramData\\Galnevia).";

    /// <summary>Runs one command. Returns a process exit code; the caller calls <see cref="Environment.Exit"/>.</summary>
    public static async Task<int> RunAsync(
        IReadOnlyList<string> args,
        AppEnvironment environment,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(environment);

        // The parser is given the environment's variable lookup rather than reading the process
        // environment itself; a null Command means parsing failed, and Error then holds the
        // reason.
        var parsed = CommandLine.Parse(args, environment.GetEnvironmentVariable);
        if (parsed.Command is null)
        {
            environment.Error.WriteLine(parsed.Error);
            environment.Error.WriteLine();
            environment.Error.WriteLine(Usage);
            return ExitUsage;
        }

        // Only the exception types in the filter below become "Failed:" with exit code 1; any
        // other exception propagates to the caller. Enrollment failures are caught earlier, inside
        // EnrollAsync.
        try
        {
            switch (parsed.Command)
            {
                case EnrollCommand enroll:
                    return await EnrollWithPasswordAsync(enroll, environment, cancellationToken).ConfigureAwait(false);
                case EnrollWithCodeCommand enrollWithCode:
                    return await EnrollWithCodeAsync(enrollWithCode, environment, cancellationToken).ConfigureAwait(false);
                case InstallCommand install:
                    return Install(install, environment);
                case UninstallCommand:
                    return Uninstall(environment);
                case RunCommand run:
                    // The supervisor's own return value becomes the process exit code unchanged.
                    return environment.RunSupervisor(run);
                case StatusCommand status:
                    return Status(status, environment);
                case TrustRequest trust:
                    return TrustCommand.Run(trust, environment);
                case PairsRequest pairs:
                    return PairsCommand.Run(pairs, environment);
                // A parsed command of no listed type prints the usage to the output and counts as
                // success.
                default:
                    environment.Out.WriteLine(Usage);
                    return ExitOk;
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception
                or SecurityException)
        {
            environment.Error.WriteLine("Failed: " + exception.Message);
            return ExitFailed;
        }
    }

    /// <summary>
    /// 'enroll' with an account password, on a server that keeps accounts of its own: the password is taken from
    /// its file, else from the environment variable, and never from an argument.
    /// </summary>
    private static async Task<int> EnrollWithPasswordAsync(
        EnrollCommand command,
        AppEnvironment environment,
        CancellationToken cancellationToken)
    {
        // ReadPassword returns null only together with a reason, and that case is treated as a
        // usage error, not a failure.
        string? password = ReadPassword(command, environment, out string? passwordError);
        if (password is null)
        {
            environment.Error.WriteLine(passwordError);
            return ExitUsage;
        }

        // The enrollment call is wrapped in a lambda, so it only runs after EnrollAsync has
        // secured the directory and captured the previous configuration. Without --name, the
        // machine name becomes the device name.
        return await EnrollAsync(command.DataDirectory, environment, () => HostEnrollment.EnrollAsync(
            new HostEnrollmentRequest(
                command.Server, command.User, password, command.DeviceName ?? environment.MachineName, command.DataDirectory),
            environment.HttpHandler,
            cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// 'enroll' with a one-time code, on any server: the code was minted by a signed-in person and reaches this
    /// command here — the argument, the console, or the environment.
    /// </summary>
    private static async Task<int> EnrollWithCodeAsync(
        EnrollWithCodeCommand command,
        AppEnvironment environment,
        CancellationToken cancellationToken)
    {
        // Same contract as ReadPassword: null comes with a reason, and the result is exit code 2.
        string? code = ReadCode(command, environment, out string? codeError);
        if (code is null)
        {
            environment.Error.WriteLine(codeError);
            return ExitUsage;
        }

        // Only the request type differs from the password path: a trimmed code takes the place of
        // user and password, and the device name falls back to the machine name in the same way.
        return await EnrollAsync(command.DataDirectory, environment, () => HostEnrollment.EnrollWithCodeAsync(
            new HostCodeEnrollmentRequest(
                command.Server, code, command.DeviceName ?? environment.MachineName, command.DataDirectory),
            environment.HttpHandler,
            cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Secures the config location and runs one enrollment: the same writing and the same report, whichever way
    /// the account was proved.
    /// </summary>
    private static async Task<int> EnrollAsync(
        string dataDirectory,
        AppEnvironment environment,
        Func<Task<HostConfig>> enroll)
    {
        // Without elevation, enrollment still goes ahead; only the warning is written, and the
        // directory's access stays as it was.
        if (environment.Setup.IsElevated)
        {
            environment.Setup.SecureDataDirectory(dataDirectory);
        }
        else
        {
            environment.Error.WriteLine(
                $"Warning: not running elevated, so access to '{dataDirectory}' is not restricted. " +
                "Run 'install' from an elevated prompt.");
        }

        // Before the writing: enrolling replaces the file, and the old device is reported below.
        HostConfig? replaced = HostEnrollment.FindEnrolled(dataDirectory);

        // Only the enrollment and its report are inside this try; failures from
        // SecureDataDirectory or FindEnrolled are handled by RunAsync's filter instead.
        try
        {
            // The lambda passed in runs here, exactly once.
            var config = await enroll().ConfigureAwait(false);
            environment.Out.WriteLine($"Enrolled '{config.DeviceName}' as device {config.DeviceId} at {config.ServerUrl}.");
            environment.Out.WriteLine("Configuration: " + HostConfig.GetPath(dataDirectory));
            if (replaced is not null)
            {
                // The extra sentence appears only when the old options differ, by
                // HostConfigOptions' == operator, from a freshly constructed HostConfigOptions.
                string options = replaced.Options == new HostConfigOptions()
                    ? string.Empty
                    : " Its options are not carried over.";
                environment.Out.WriteLine(
                    $"This PC was enrolled before, as '{replaced.DeviceName}' (device {replaced.DeviceId}) at {replaced.ServerUrl}. " +
                    "That configuration is replaced; the old device stays on the account until it is removed there." +
                    options + " A running service uses the new configuration after it is restarted.");
            }

            return ExitOk;
        }
        catch (Exception exception) when (
            exception is HostEnrollmentException or HostConfigException or InvalidDataException)
        {
            // Enrollment errors get their own prefix and exit code 1, so RunAsync's generic
            // "Failed:" handler never sees them.
            environment.Error.WriteLine("Enrollment failed: " + exception.Message);
            return ExitFailed;
        }
    }

    /// <summary>
    /// The account password for 'enroll': the file's first line if the file is named, else the environment
    /// variable. <c>null</c> with a language-neutral reason naming where it was looked for.
    /// </summary>
    private static string? ReadPassword(EnrollCommand command, AppEnvironment environment, out string? error)
    {
        // Cleared first, so every path that returns a password leaves the out parameter null.
        error = null;
        // A named file takes precedence over the environment variable; a file that cannot be read
        // is an error and does not fall back to the variable.
        if (command.PasswordFile is { } file)
        {
            string password;
            try
            {
                string text = File.ReadAllText(file);
                // Example: the text "secret\r\nrest" gives end 6 and the password "secret"; text
                // without a line break is taken whole. Unlike the code, the password is not
                // trimmed, so spaces on the line are part of it.
                int end = text.IndexOfAny(['\r', '\n']);
                password = end < 0 ? text : text[..end];
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
            {
                error = $"The password file '{file}' could not be read: {exception.Message}";
                return null;
            }

            // An empty file, or one that starts with a line break, leaves an empty first line and
            // is rejected.
            if (password.Length == 0)
            {
                error = $"The first line of the password file '{file}' is empty.";
                return null;
            }

            return password;
        }

        string? value = environment.GetEnvironmentVariable("GALNEVIA_PASSWORD");
        // A variable set to an empty string counts the same as one that is not set.
        if (string.IsNullOrEmpty(value))
        {
            error = "No password: use --password-file <path> or set the environment variable GALNEVIA_PASSWORD.";
            return null;
        }

        return value;
    }

    /// <summary>
    /// The one-time code for 'enroll --code': the argument, the console's first line or the environment, with
    /// their edges cut. <c>null</c> with a language-neutral reason naming where it was looked for.
    /// </summary>
    private static string? ReadCode(EnrollWithCodeCommand command, AppEnvironment environment, out string? error)
    {
        // Cleared first, so a returned code always comes with a null error.
        error = null;
        string? value;
        switch (command.Source)
        {
            case EnrollCodeSource.StandardInput:
                try
                {
                    // When the environment supplies no input reader, the process console is read
                    // instead. ReadLine returns null at the end of the input, and the whitespace
                    // check below rejects that.
                    value = (environment.In ?? Console.In).ReadLine();
                }
                catch (IOException exception)
                {
                    error = "The enrollment code could not be read from the standard input: " + exception.Message;
                    return null;
                }

                // Whitespace alone counts as no code, because trimming would leave nothing.
                if (string.IsNullOrWhiteSpace(value))
                {
                    error = "No enrollment code on the first line of the standard input.";
                    return null;
                }

                break;

            case EnrollCodeSource.Environment:
                value = environment.GetEnvironmentVariable("GALNEVIA_ENROLL_CODE");
                if (string.IsNullOrWhiteSpace(value))
                {
                    error = "The environment variable GALNEVIA_ENROLL_CODE is empty.";
                    return null;
                }

                break;

            // Any other source means the code was given as the argument itself.
            default:
                value = command.Code;
                if (string.IsNullOrWhiteSpace(value))
                {
                    error = "The enrollment code is empty.";
                    return null;
                }

                break;
        }

        // Cut `\r` and spaces at the edges: an accident of an echo or a redirected file must not make the code
        // look wrong. Its shape is the server's to say.
        return value.Trim();
    }

    /// <summary>
    /// Changes machine-wide settings, so elevation is checked before anything is touched.
    /// </summary>
    private static int Install(InstallCommand command, AppEnvironment environment)
    {
        if (!RequireElevation(environment, "install"))
        {
            return ExitFailed;
        }

        // The executable path is needed both as the service's binary and as the directory the
        // optional components are installed from.
        if (string.IsNullOrEmpty(environment.ExecutablePath))
        {
            environment.Error.WriteLine("The path of this executable is unknown.");
            return ExitFailed;
        }

        // Before the service starts, and before anyone enrolls: a config written straight here is then inside the
        // directory plain users already cannot reach.
        environment.Setup.SecureDataDirectory(command.DataDirectory);
        // Securing the directory comes first, so it is restricted before the service or an
        // enrollment writes into it.
        environment.Out.WriteLine("Data directory: " + command.DataDirectory + " (SYSTEM and Administrators only)");

        // So the service, which runs without a human, may raise the trusted SAS; and so its events reach the
        // Event Log under the name this tool writes.
        bool policyChanged = environment.Setup.EnableSoftwareSas();
        // policyChanged is true only when this call changed the policy; the catch below uses it to
        // decide whether a failed installation puts the policy back.
        environment.Out.WriteLine(policyChanged
            ? "Policy: services may now raise Ctrl+Alt+Del (SoftwareSASGeneration)"
            : "Policy: services may already raise Ctrl+Alt+Del");

        // Declared before the try so that created, assigned inside it, can still be read after it.
        bool created;
        string? gpuLine;
        try
        {
            // Event source registration, crash dumps and service registration all run inside the
            // try whose filter can restore the policy.
            environment.Setup.RegisterEventSource();

            // A crash-dump failure of these kinds is reported, and installation continues; other
            // exceptions reach the outer filter.
            try
            {
                environment.Out.WriteLine(
                    environment.Setup.EnableCrashDumps(command.DataDirectory)
                        ? "Crash dumps: Windows writes a dump of a process that dies in native code into the data directory"
                        : "Crash dumps: already set up");
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or SecurityException)
            {
                environment.Error.WriteLine("Crash dumps: could not be set up (" + exception.Message + ")");
            }

            // Install returns true when it created the service and false when it updated an
            // existing registration. The service's arguments pass the same data directory to its
            // run command.
            created = environment.Registrar.Install(new ServiceRegistration(
                ServiceName,
                ServiceDisplayName,
                ServiceDescription,
                environment.ExecutablePath,
                ["run", "--data", command.DataDirectory]));
        }
        catch when (policyChanged && environment.Registrar.Query(ServiceName) == ServiceRunState.NotInstalled)
        {
            // The demand was raised for this installation; installing the service failed, so put the policy back.
            environment.Setup.RestoreSoftwareSas();
            // Reached only when this run changed the policy and the service is still not
            // installed, so an updated existing service keeps its policy. An exception thrown by
            // Query inside the filter makes the filter false, so no restore happens. The rethrow
            // lets RunAsync report the original error.
            environment.Out.WriteLine("Policy: SoftwareSASGeneration put back");
            throw;
        }

        // Everything from here on runs after registration and outside the restoring catch; a
        // failure from here on leaves the service registered.
        environment.Out.WriteLine(created ? "Service GalneviaHost: created" : "Service GalneviaHost: updated");
        // ApplyDisplayWatchdog may try to restart the display device, and it checks the service
        // state first.
        environment.Out.WriteLine(ApplyDisplayWatchdog(environment));
        // Optional components; a null one is skipped. Each gets the executable's directory and
        // writes to the same output and error writers.
        environment.CameraComponent?.Install(
            Path.GetDirectoryName(environment.ExecutablePath), environment.Out, environment.Error);
        environment.SignInComponent?.Install(
            Path.GetDirectoryName(environment.ExecutablePath), environment.Out, environment.Error);
        // Only the executable's file name is passed; outcomes that GraphicsLine maps to null print
        // nothing.
        gpuLine = GraphicsLine(environment.Setup.PreferGraphicsPerformance(Path.GetFileName(environment.ExecutablePath)));
        if (gpuLine is not null)
        {
            environment.Out.WriteLine(gpuLine);
        }

        // Where the choice of the card to encode on is kept.
        PrepareChoices(environment);

        // Enrollment is not required for installation; this is only a notice, and the exit code
        // stays 0.
        if (!HostConfig.Exists(command.DataDirectory))
        {
            environment.Out.WriteLine("The device is not enrolled yet: the service waits until 'enroll' has written host.json.");
        }

        // With --start, the service is started unless it is already Running or StartPending; a
        // Stopped or StopPending service is started.
        if (command.Start)
        {
            ServiceRunState state = environment.Registrar.Query(ServiceName);
            if (state is ServiceRunState.Running or ServiceRunState.StartPending)
            {
                environment.Out.WriteLine("Service GalneviaHost: already running");
            }
            else
            {
                environment.Registrar.Start(ServiceName);
                environment.Out.WriteLine("Service GalneviaHost: started");
            }
        }

        return ExitOk;
    }

    /// <summary>
    /// Writes where the choice of the card to encode on is kept. Without it the most powerful card encodes.
    /// </summary>
    private static void PrepareChoices(AppEnvironment environment)
    {
        // A failure of these kinds goes to the error writer, and install still returns success.
        try
        {
            environment.Setup.PrepareChoices();
            environment.Out.WriteLine("Graphics card: the key where the card to encode on is chosen is ready");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            environment.Error.WriteLine(
                "Graphics card: the key where the card to encode on is chosen could not be made (" + exception.Message +
                "); the most powerful card is used");
        }
    }

    /// <summary>Removes the key where card choices are kept.</summary>
    private static void RemoveChoices(AppEnvironment environment)
    {
        try
        {
            // Something is printed only when RemoveChoices reports that it removed something;
            // nothing is printed when it reports there was nothing to remove.
            if (environment.Setup.RemoveChoices())
            {
                environment.Out.WriteLine("Graphics card: the key where the card to encode on is chosen removed");
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            environment.Error.WriteLine(
                "Graphics card: the key where the card to encode on is chosen could not be removed (" + exception.Message + ")");
        }
    }

    /// <summary>
    /// What the command says about the NVIDIA profile it tried; other outcomes are not spoken about.
    /// Pure, so the wording is checked without an installation.
    /// </summary>
    internal static string? GraphicsLine(Platform.Graphics.NvidiaProfileResult result) => result.Outcome switch
    {
        Platform.Graphics.NvidiaProfileOutcome.Written =>
            "Graphics driver: NVIDIA keeps its card at full speed for the streamer (profile 'Galnevia' written)",
        Platform.Graphics.NvidiaProfileOutcome.AlreadySet =>
            "Graphics driver: NVIDIA profile 'Galnevia' already there",
        Platform.Graphics.NvidiaProfileOutcome.Failed =>
            "Graphics driver: the NVIDIA profile could not be written (" + result.Detail + "); streams may run at half their rate",
        _ => null,
    };

    /// <summary>
    /// Records the display driver's watchdog of 6 seconds, and — when the display device is free — restarts it so
    /// the new value is live. While the service runs, the device is in use, so a restart of the PC is asked for.
    /// </summary>
    private static string ApplyDisplayWatchdog(AppEnvironment environment)
    {
        // recorded is whether this call wrote the value. current is the value the driver runs
        // with; the messages below treat null as the display device not running.
        bool recorded = environment.Setup.SetDisplayWatchdog(6);
        int? current = environment.Setup.QueryDisplayWatchdog();
        // The driver already runs with 6 s, so nothing is restarted and the message only says
        // whether it was written now.
        if (current == 6)
        {
            return recorded
                ? "Display driver watchdog: set to 6 s (the driver runs with it already)"
                : "Display driver watchdog: already 6 s";
        }

        // Not the value the driver runs with. Why must be said, in the order of what works: restarted, deferred to
        // the restart, driver not installed.
        if (recorded == false && current is null)
        {
            // Nothing new was written and no live value was found, so no restart is attempted and
            // the stored value is reported as settled.
            return "Display driver watchdog: already 6 s (the display device is not running; " +
                "the driver reads the value when its device starts)";
        }

        // Example: recorded false and current 2 gives "6 s is stored but the driver runs with 2
        // s". When recorded is false, current cannot be null here, because the branch above has
        // already returned.
        string wrote = recorded
            ? "Display driver watchdog: set to 6 s"
            : $"Display driver watchdog: 6 s is stored but the driver runs with {current} s";

        // While the service runs, the display device is in use: the driver may not restart it, and the value only
        // comes in on the next restart.
        ServiceRunState state = environment.Registrar.Query(ServiceName);
        // StopPending also counts as in use, because the device may still be held until the
        // service has stopped.
        if (state is ServiceRunState.Running or ServiceRunState.StartPending or ServiceRunState.StopPending)
        {
            return wrote + ". RESTART NEEDED: the service is running and uses the display device; " +
                   "restart the PC, or stop the service and run install again.";
        }

        // Reached only while the service is not running and the driver's value is not 6.
        DisplayDeviceRestart restart = environment.Setup.RestartDisplayDevice();
        switch (restart)
        {
            case DisplayDeviceRestart.NotInstalled:
                // No device to read the value, and no driver to need it — recording is the whole job.
                return wrote + " (the virtual display driver is not installed; it reads the value when its device starts)";

            case DisplayDeviceRestart.Restarted:
                // Read again to confirm: null or 6 counts as success. Example: a re-read of 2
                // yields the RESTART NEEDED message naming 2 s.
                int? reRead = environment.Setup.QueryDisplayWatchdog();
                return reRead is null or 6
                    ? wrote + ", display device restarted"
                    : wrote + ". RESTART NEEDED: the display device was restarted but the driver still runs with " +
                      $"{reRead} s; restart the PC.";

            // Any outcome other than NotPresent or Restarted means the device could not be
            // restarted, and a PC restart is asked for.
            default:
                return wrote + ". RESTART NEEDED: the display device could not be restarted; restart the PC.";
        }
    }

    /// <summary>False (with the message already written) when the process is not elevated.</summary>
    private static bool RequireElevation(AppEnvironment environment, string command)
    {
        // On success nothing is written; on failure the message names the command so the user
        // knows what to run again.
        if (environment.Setup.IsElevated)
        {
            return true;
        }

        environment.Error.WriteLine($"'{command}' changes machine-wide settings: run it from an elevated prompt.");
        return false;
    }

    // ---- status ---------------------------------------------------------------

    private static int Status(StatusCommand command, AppEnvironment environment)
    {
        // Every line goes to standard output, including when status finds no supervisor.
        var response = environment.Out;

        response.WriteLine("Service:        GalneviaHost, " + ServiceStatus(environment));
        response.WriteLine("Data directory: " + command.DataDirectory);
        response.WriteLine(
            "Enrolled:       " + (HostConfig.Exists(command.DataDirectory) ? "yes" : "no (host.json is missing)"));

        // A missing or unreadable status file ends the report early, after the service and
        // enrollment lines, with exit code 1.
        StatusDocument? document = StatusFile.TryRead(command.DataDirectory, out string? readError);
        if (document is null)
        {
            response.WriteLine("Supervisor:     no status (" + readError + ")");
            return ExitFailed;
        }

        // Age is this reader's time minus the time the file was written; for example, 12:00:05 now
        // against a file written at 12:00:03 gives 2 s.
        TimeSpan age = environment.Clock.GetUtcNow() - document.WrittenUtc;
        if (age < TimeSpan.Zero)
        {
            // The service's and this reader's clocks differ by a fraction of a second at most; a future
            // timestamp is not an error.
            age = TimeSpan.Zero;
        }

        // The process is checked only for a fresh file: a stale file means not running without
        // looking at the process, while a fresh file whose process is gone names that process in
        // the message.
        bool serviceGone = age <= StatusFile.StaleAfter
                           && !environment.IsServiceProcessRunning(document.ServiceProcessId);
        bool supervisorRunning = age <= StatusFile.StaleAfter && !serviceGone;

        response.WriteLine(
            "Supervisor:     " + (supervisorRunning
                ? $"{document.Phase} (process {document.ServiceProcessId}, status written {Seconds(age)} ago)"
                : $"not running ({(serviceGone ? $"process {document.ServiceProcessId} is gone, " : string.Empty)}" +
                  $"status last written {Seconds(age)} ago, as {document.Phase})"));

        // The console session is printed whether or not the supervisor runs, because it comes
        // straight from the last status written.
        response.WriteLine("Console:        " + (document.ConsoleSessionId is { } session
            ? $"session {session}"
            : "no console session"));

        // Streamer details come only from a live supervisor's file; a stale file never reports a
        // streamer.
        if (supervisorRunning && document.StreamerProcessId is { } streamerProcess)
        {
            response.WriteLine($"Streamer:       process {streamerProcess} in session {document.StreamerSessionId}, " +
                               "control pipe " + (document.PipeConnected ? "connected" : "not connected"));
            response.WriteLine("State:          " + (document.ReportedState ?? "not reported yet"));
            // The heartbeat age was measured when the file was written, so the file's age is
            // added; for example, 1500 ms plus 2 s prints "3.5 s ago".
            response.WriteLine(
                "Last heartbeat: " + (document.HeartbeatAgeMs is not { } heartbeatAge
                    ? "none yet"
                    : Seconds(TimeSpan.FromMilliseconds(heartbeatAge) + age) + " ago"));
        }
        else
        {
            response.WriteLine("Streamer:       not running");
        }

        response.WriteLine(
            $"Restarts:       {document.Restarts} ({document.Starts} starts, {document.FailedStarts} failed starts, " +
            $"{document.WatchdogTerminations} watchdog terminations, {document.ForcedStops} forced stops)");
        if (document.LastExit is not null)
        {
            response.WriteLine("Last exit:      " + document.LastExit);
        }

        // The exit code shows whether the supervisor was judged to be running, whatever the
        // service control manager reported.
        return supervisorRunning ? ExitOk : ExitFailed;
    }

    /// <summary>
    /// What the service control manager says — readable without elevation, so <c>status</c> works for everyone.
    /// A missing service is <see data="NotInstalled"/>, not an error.
    /// </summary>
    internal static string ServiceStatus(AppEnvironment environment)
    {
        // Errors from the query become part of the status text, so status always prints this line
        // instead of failing.
        try
        {
            return environment.Registrar.Query(ServiceName) switch
            {
                ServiceRunState.NotInstalled => "not installed",
                ServiceRunState.Stopped => "stopped",
                ServiceRunState.StartPending => "starting",
                ServiceRunState.Running => "running",
                ServiceRunState.StopPending => "stopping",
                _ => "in another state",
            };
        }
        catch (Exception exception) when (
            exception is Win32Exception or InvalidOperationException)
        {
            return "unknown (" + exception.Message + ")";
        }
    }

    /// <summary>
    /// Invariant culture with one decimal place, so the output does not depend on the locale; for
    /// example, 12.34 seconds prints "12.3 s".
    /// </summary>
    private static string Seconds(TimeSpan time) =>
        time.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";

    /// <summary>True when <paramref name="processId"/> is a running process of this program.</summary>
    internal static bool IsServiceProcessRunning(int processId)
    {
        // Comparing the process name against this process's name means an id reused by another
        // program counts as gone.
        try
        {
            using var process = Process.GetProcessById(processId);
            using var self = Process.GetCurrentProcess();
            return !process.HasExited &&
                   string.Equals(process.ProcessName, self.ProcessName, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that id.
            return false; // The process is gone.
        }
        catch (InvalidOperationException)
        {
            // A process that cannot be inspected in this way is also reported as gone.
            return false;
        }
        catch (Win32Exception)
        {
            // Access to another account's process can be refused; in that case status leans toward
            // running rather than reporting a live service as gone.
            return true; // Could not look: not claimed as gone.
        }
    }

    /// <summary>How long <c>uninstall</c> waits for the service to stop before removing it.</summary>
    private static readonly TimeSpan ServiceStopTimeout = TimeSpan.FromSeconds(30);
}
