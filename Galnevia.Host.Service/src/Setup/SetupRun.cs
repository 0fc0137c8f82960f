/*
 * The plan of the manual setup, run over the seams of a SetupMachine and reported through an
 * ISetupOutside. Setup works down the checklist: the checks and the question whether to go on,
 * the copy in Program Files with the folders it carries, the data folder, the virtual display
 * driver and the cable, what the service needs of the desktop session, the link to an account,
 * the service, and its first report. Removal works up the same list in reverse and takes away only
 * what the summary says setup added. Each step says Running and then how it ended; a step that
 * fails ends the run, and the summary keeps the step it was at for the next run to repair.
 */
using System.Security;
using Galnevia.Host.Runtime;
using Galnevia.Host.Service.Cli;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Setup;

/// <summary>One run of the manual setup or of its removal.</summary>
internal sealed class SetupRun
{
    /// <summary>How long the service may take to stop before its program is replaced or removed.</summary>
    internal static readonly TimeSpan ServiceStopTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long setup waits for the service's first report.</summary>
    internal static readonly TimeSpan OnlineWait = TimeSpan.FromSeconds(60);

    /// <summary>How often the service's report is looked at while setup waits for it.</summary>
    internal static readonly TimeSpan OnlinePoll = TimeSpan.FromSeconds(1);

    /// <summary>The value the display driver's watchdog is set to, as 'install' sets it.</summary>
    private const int DisplayWatchdogSeconds = 6;

    /// <summary>The folders the binary carries, each with the folder of the install it goes to.</summary>
    private static readonly (string Payload, string Folder)[] Folders =
    [
        ("vdisplay", "vdisplay"), ("camera", "camera"), ("signin", "signin"), ("openssh", "OpenSSH"), ("ffmpeg", "ffmpeg"),
    ];

    private readonly SetupCommand _command;
    private readonly SetupMachine _machine;
    private readonly ISetupOutside _outside;
    private readonly CancellationToken _cancellationToken;
    private SetupStep _step;
    private bool _restart;

    public SetupRun(SetupCommand command, SetupMachine machine, ISetupOutside outside, CancellationToken cancellationToken)
    {
        _command = command ?? throw new ArgumentNullException(nameof(command));
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        _outside = outside ?? throw new ArgumentNullException(nameof(outside));
        _cancellationToken = cancellationToken;
    }

    private ISetupPlatform Platform => _machine.Platform;

    /// <summary>Runs the setup or the removal, reports how it ended, and returns that.</summary>
    public async Task<SetupResult> RunAsync()
    {
        SetupResult result;
        IDisposable? claim = null;
        try
        {
            // The checks come first: nothing is changed before they pass and the question is answered.
            Begin(SetupStep.Preflight);
            if (Platform.UnsupportedReason is { } unsupported)
            {
                result = Fail(SetupExit.Unsupported, unsupported);
            }
            else if (!_command.Remove && !Platform.ExecutableIsSingleFile)
            {
                // Only the executable is copied: a build whose code lies in files beside it would be installed broken.
                result = Fail(SetupExit.Unsupported, "this build of Galnevia is not one file, and the service cannot run from a copy "
                    + "of Galnevia.exe without the files beside it: publish the program as one file (see the README) and set up with that");
            }
            else if (!Platform.IsElevated)
            {
                result = Fail(SetupExit.Declined, "the setup needs the rights of an administrator");
            }
            else if ((claim = Platform.TryLock()) is null)
            {
                result = Fail(SetupExit.AnotherSession, "another setup is at work on this PC");
            }
            else if (!await _outside.ConfirmStartAsync(_cancellationToken).ConfigureAwait(false))
            {
                _outside.Progress(new SetupProgress(SetupStep.Preflight, SetupStepState.Skipped, "stopped before anything was changed"));
                result = new SetupResult(SetupExit.Cancelled, "Nothing was changed.");
            }
            else
            {
                End(SetupStepState.Done);
                result = _command.Remove ? await RemoveAsync().ConfigureAwait(false) : await SetUpAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
        {
            result = Fail(SetupExit.Cancelled, "the setup was stopped");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or InvalidOperationException
                                       or InvalidDataException or System.ComponentModel.Win32Exception or HostEnrollmentException
                                       or HostConfigException or HttpRequestException or PlatformNotSupportedException)
        {
            result = Fail(SetupExit.Failed, ex.Message);
        }
        finally
        {
            claim?.Dispose();
        }

        _outside.Result(result);
        return result;
    }

    // ---- setup --------------------------------------------------------------

    private async Task<SetupResult> SetUpAsync()
    {
        var installed = Path.Combine(Platform.InstallDirectory, SetupLayout.ExecutableName);
        var earlier = Read(store => store.ReadSummary());
        Remember(new HostSummary(HostSetupPhase.InProgress, Platform.ProductVersion, installed, earlier?.ExecutableSha256,
            earlier?.DeviceId, earlier?.DeviceName, earlier?.ServerUrl, nameof(SetupStep.Folder)));

        // The copy: the service that runs off it is stopped and its program ended first.
        Begin(SetupStep.Folder);
        _machine.Stopper.Stop(ServiceApp.ServiceName, ServiceStopTimeout);
        Platform.EndProcessesOf(installed);
        Platform.PrepareInstallDirectory();
        var sha256 = SamePath(Platform.ExecutablePath, installed)
            ? Platform.HashFile(installed)
            : Platform.InstallExecutable(Platform.ExecutablePath);
        var unpacked = new List<string>();
        foreach (var (payload, folder) in Folders)
        {
            if (_machine.Payloads.Has(payload))
            {
                _machine.Payloads.Unpack(payload, Path.Combine(Platform.InstallDirectory, folder));
                unpacked.Add(payload);
            }
        }

        Platform.WriteUninstallEntry(Platform.ProductVersion, installed);
        Platform.WriteStartAtSignIn(installed);
        End(SetupStepState.Done, unpacked.Count == 0 ? null : "with " + string.Join(", ", unpacked));
        Remember(new HostSummary(HostSetupPhase.InProgress, Platform.ProductVersion, installed, sha256,
            earlier?.DeviceId, earlier?.DeviceName, earlier?.ServerUrl, nameof(SetupStep.ServiceData)));

        Begin(SetupStep.ServiceData);
        var data = Platform.PrepareDataDirectory(_command.DataDirectory);
        _machine.Machine.SecureDataDirectory(data);
        End(SetupStepState.Done, data);

        Begin(SetupStep.Display);
        var display = InstallDisplay();
        End(display.State, display.Detail);

        Begin(SetupStep.DesktopSession);
        _machine.Machine.EnableSoftwareSas();
        _machine.Machine.RegisterEventSource();
        _machine.Machine.EnableCrashDumps(data);
        WithLog((output, warnings) =>
        {
            _machine.CameraComponent?.Install(Platform.InstallDirectory, output, warnings);
            _machine.SignInComponent?.Install(Platform.InstallDirectory, output, warnings);
        });
        _machine.Machine.PrepareChoices();
        _machine.Machine.PreferGraphicsPerformance(SetupLayout.ExecutableName);
        End(SetupStepState.Done);

        Begin(SetupStep.Enroll);
        var (config, replaced, enrollState, enrollDetail) = await EnrollAsync(data).ConfigureAwait(false);
        End(enrollState, enrollDetail);

        Begin(SetupStep.Service);
        // A report counts only when it was written after this: an older one is of the service that was replaced.
        var registeredAt = DateTimeOffset.UtcNow;
        var created = _machine.Registrar.Install(new ServiceRegistration(ServiceApp.ServiceName, ServiceApp.ServiceDisplayName,
            ServiceApp.ServiceDescription, installed, ["run", "--data", data]));
        if (_machine.Registrar.Query(ServiceApp.ServiceName) is not (ServiceRunState.Running or ServiceRunState.StartPending))
        {
            _machine.Registrar.Start(ServiceApp.ServiceName);
        }

        End(SetupStepState.Done, created ? "added" : "updated");

        Begin(SetupStep.Online);
        if (config is null)
        {
            End(SetupStepState.Skipped, "the PC is not linked to an account yet");
        }
        else if (await WaitForReportAsync(data, registeredAt).ConfigureAwait(false) is { } phase)
        {
            End(SetupStepState.Done, phase);
        }
        else
        {
            End(SetupStepState.Warning, $"the service has not reported within {OnlineWait.TotalSeconds:0} s");
        }

        Remember(new HostSummary(_restart ? HostSetupPhase.RestartRequired : HostSetupPhase.Ready, Platform.ProductVersion,
            installed, sha256, config?.DeviceId, config?.DeviceName, config?.ServerUrl,
            BootTimeWhenRebootWasRequested: _restart ? Platform.BootTime : null));

        var exit = _restart ? SetupExit.RebootRequired : config is null ? SetupExit.EnrollmentPending : SetupExit.Completed;
        return new SetupResult(exit, _restart ? "Restart Windows to finish the virtual display." : null, config?.DeviceId,
            replaced is not null && replaced.DeviceId != config?.DeviceId ? replaced.DeviceId : null);
    }

    /// <summary>The virtual display driver and the cable of the microphone, each recorded as it is added.</summary>
    private (SetupStepState State, string? Detail) InstallDisplay()
    {
        var notes = new List<string>();
        var state = SetupStepState.Done;
        if (_machine.Payloads.Has("vdisplay"))
        {
            var result = _machine.DisplayDriver.Install(Path.Combine(Platform.InstallDirectory, "vdisplay"),
                record => _machine.Summary.WriteDriverRecord(Merge(Read(store => store.ReadDriverRecord()), record)),
                _cancellationToken);
            _restart |= result.RestartRequired;
        }
        else
        {
            notes.Add("this build carries no virtual display driver");
        }

        if (_machine.MicrophoneCable is { } cable)
        {
            var earlier = Read(store => store.ReadCableRecord());
            var result = cable.Install(earlier, record => _machine.Summary.WriteCableRecord(record), _cancellationToken);
            _restart |= result.RestartRequired;
            foreach (var line in result.Lines)
            {
                _outside.Log(line);
            }

            if (result.Outcome == MicrophoneCableOutcome.Failed)
            {
                state = SetupStepState.Warning;
                notes.Add("the cable of the microphone was not installed");
            }
        }

        _machine.Machine.SetDisplayWatchdog(DisplayWatchdogSeconds);
        var probe = _machine.DisplayProbe.Query();
        if (probe.State is DisplayDeviceState.Problem && probe.ProblemCode == 14)
        {
            _restart = true;
        }
        else if (probe.State is DisplayDeviceState.Problem or DisplayDeviceState.NotInstalled && _machine.Payloads.Has("vdisplay"))
        {
            state = SetupStepState.Warning;
            notes.Add(probe.State == DisplayDeviceState.Problem
                ? $"its device reports the problem code {probe.ProblemCode}"
                : "its device is not there");
        }

        return (state, notes.Count == 0 ? null : string.Join("; ", notes));
    }

    /// <summary>The link to an account: kept where there is one, else made with a code where one comes.</summary>
    private async Task<(HostConfig? Config, HostConfig? Replaced, SetupStepState State, string? Detail)> EnrollAsync(string data)
    {
        var enrolled = HostEnrollment.FindEnrolled(data);
        if (enrolled is not null && !_command.EnrollAgain)
        {
            return (enrolled, null, SetupStepState.Skipped, $"linked already, as device {enrolled.DeviceId}");
        }

        var server = _command.Server ?? enrolled?.ServerUrl;
        var code = await _outside.RequestCodeAsync(_cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(code))
        {
            return (enrolled, null, SetupStepState.Skipped, "no code: the link waits");
        }

        if (server is null)
        {
            throw new InvalidOperationException("No server to link this PC at: give --server <url>.");
        }

        var config = await HostEnrollment.EnrollWithCodeAsync(
            new HostCodeEnrollmentRequest(server, code.Trim(), _command.DeviceName ?? Platform.MachineName, data),
            _machine.HttpHandler, _cancellationToken).ConfigureAwait(false);
        return enrolled is not null && enrolled.DeviceId != config.DeviceId
            ? (config, enrolled, SetupStepState.Warning, $"the earlier device {enrolled.DeviceId} is still on its account")
            : (config, null, SetupStepState.Done, $"device {config.DeviceId}");
    }

    /// <summary>The phase of the service's first report written since <paramref name="since"/>, or null where none came in time.</summary>
    private async Task<string?> WaitForReportAsync(string data, DateTimeOffset since)
    {
        var waited = TimeSpan.Zero;
        while (true)
        {
            if (Platform.ReadStatus(data) is { } status && status.WrittenUtc >= since
                && status.Phase is nameof(SupervisorPhase.Running) or nameof(SupervisorPhase.Starting)
                    or nameof(SupervisorPhase.WaitingForConsoleSession))
            {
                return status.Phase;
            }

            if (waited >= OnlineWait)
            {
                return null;
            }

            await Platform.DelayAsync(OnlinePoll, _cancellationToken).ConfigureAwait(false);
            waited += OnlinePoll;
        }
    }

    // ---- removal ------------------------------------------------------------

    private Task<SetupResult> RemoveAsync()
    {
        var installed = Path.Combine(Platform.InstallDirectory, SetupLayout.ExecutableName);
        Note(store => store.NoteRemovalPending());
        Remember(new HostSummary(HostSetupPhase.Removing, Platform.ProductVersion, installed));
        var warnings = new List<string>();

        Begin(SetupStep.Online);
        End(_machine.Stopper.Stop(ServiceApp.ServiceName, ServiceStopTimeout) ? SetupStepState.Done : SetupStepState.Warning);

        Begin(SetupStep.Service);
        End(_machine.Registrar.Uninstall(ServiceApp.ServiceName, ServiceStopTimeout) ? SetupStepState.Done : SetupStepState.Skipped);

        // The link goes with the data of the service; the device on the account is the window's to remove.
        Begin(SetupStep.Enroll);
        End(SetupStepState.Skipped, "the link goes with the data of the service");

        Begin(SetupStep.DesktopSession);
        WithLog((output, errors) =>
        {
            _machine.CameraComponent?.Uninstall(output, errors);
            _machine.SignInComponent?.Uninstall(output, errors);
        });
        if (_machine.KeyboardLayouts?.CleanupNow() is { Failures: > 0 } keyboards)
        {
            warnings.Add($"{keyboards.Failures} keyboard layouts could not be removed");
        }

        _machine.Machine.RemoveGraphicsPerformance();
        _machine.Machine.RemoveChoices();
        _machine.Machine.DisableCrashDumps();
        _machine.Machine.RemoveEventSource();
        _machine.Machine.RestoreSoftwareSas();
        End(SetupStepState.Done);

        Begin(SetupStep.Display);
        var displayNotes = new List<string>();
        if (_machine.MicrophoneCable is { } cable && Read(store => store.ReadCableRecord()) is { } cableRecord)
        {
            var removal = cable.Remove(cableRecord);
            foreach (var line in removal.Lines)
            {
                _outside.Log(line);
            }

            _restart |= removal.RestartRequired;
            if (removal.Failure is { } failure)
            {
                displayNotes.Add(failure);
            }
            else
            {
                Note(store => store.ClearCableRecord());
            }
        }

        if (Read(store => store.ReadDriverRecord()) is { } driverRecord)
        {
            try
            {
                _restart |= _machine.DisplayDriver.Remove(driverRecord);
            }
            catch (InvalidOperationException ex)
            {
                displayNotes.Add(ex.Message);
            }
        }

        _machine.Machine.RemoveDisplayWatchdog();
        Platform.RemoveEmptyDisplayDriverSettings();
        End(displayNotes.Count == 0 ? SetupStepState.Done : SetupStepState.Warning, displayNotes.Count == 0 ? null : string.Join(" ", displayNotes));
        warnings.AddRange(displayNotes);

        Begin(SetupStep.ServiceData);
        End(Platform.DeleteDirectory(_command.DataDirectory) ? SetupStepState.Done : SetupStepState.Skipped);

        Begin(SetupStep.Folder);
        Platform.EndProcessesOf(installed);
        Platform.RemoveStartAtSignIn();
        Platform.RemoveUninstallEntry();
        var removed = Platform.DeleteDirectory(Platform.InstallDirectory);
        End(removed ? SetupStepState.Done : SetupStepState.Skipped);

        Note(store => store.Clear());
        Note(store => store.ForgetRemovalPending());
        var exit = _restart ? SetupExit.RebootRequired : SetupExit.Completed;
        return Task.FromResult(new SetupResult(exit, warnings.Count == 0
            ? _restart ? "Restart Windows to finish the removal." : null
            : string.Join(" ", warnings)));
    }

    // ---- the steps and the summary ------------------------------------------

    private void Begin(SetupStep step)
    {
        _cancellationToken.ThrowIfCancellationRequested();
        _step = step;
        _outside.Progress(new SetupProgress(step, SetupStepState.Running));
        if (step != SetupStep.Preflight && !_command.Remove)
        {
            // A run that ends here is repaired from here by the next one.
            Note(store =>
            {
                if (store.ReadSummary() is { Phase: HostSetupPhase.InProgress } summary)
                {
                    store.WriteSummary(summary with { InterruptedStep = step.ToString() });
                }
            });
        }
    }

    private void End(SetupStepState state, string? detail = null) =>
        _outside.Progress(new SetupProgress(_step, state, detail));

    private SetupResult Fail(SetupExit exit, string detail)
    {
        _outside.Progress(new SetupProgress(_step, SetupStepState.Failed, detail));
        return new SetupResult(exit, detail);
    }

    /// <summary>Writes the summary; a summary that cannot be written is said and the run goes on.</summary>
    private void Remember(HostSummary summary) => Note(store => store.WriteSummary(summary));

    private void Note(Action<HostSummaryStore> write)
    {
        try
        {
            write(_machine.Summary);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or PlatformNotSupportedException)
        {
            _outside.Log("the setup's summary could not be written: " + ex.Message);
        }
    }

    private T? Read<T>(Func<HostSummaryStore, T?> read)
        where T : class
    {
        try
        {
            return read(_machine.Summary);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or PlatformNotSupportedException)
        {
            _outside.Log("the setup's summary could not be read: " + ex.Message);
            return null;
        }
    }

    /// <summary>An install's record merged with what an earlier install added, so that a repair keeps both.</summary>
    private static DisplayDriverRecord Merge(DisplayDriverRecord? earlier, DisplayDriverRecord now) => earlier is null
        ? now
        : now with
        {
            DeviceCreated = now.DeviceCreated || earlier.DeviceCreated,
            InstanceId = now.DeviceCreated ? now.InstanceId : earlier.InstanceId ?? now.InstanceId,
            DeviceMark = now.DeviceMark ?? earlier.DeviceMark,
            DriverStoreInf = now.DriverStoreInf ?? earlier.DriverStoreInf,
            AddedToRoot = now.AddedToRoot || earlier.AddedToRoot,
            AddedToTrustedPublisher = now.AddedToTrustedPublisher || earlier.AddedToTrustedPublisher,
        };

    /// <summary>Runs work that writes lines, and passes each line on to the outside.</summary>
    private void WithLog(Action<TextWriter, TextWriter> work)
    {
        using var lines = new StringWriter();
        work(lines, lines);
        foreach (var line in lines.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            _outside.Log(line);
        }
    }

    private static bool SamePath(string first, string second) =>
        string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
}
