/*
 * Installs the microphone cable by first looking for a device of either cable kind, and otherwise
 * unpacking the bundled setup program, checking it with the program's Look and running it. A
 * record is written before the program runs and completed once a device appears, so an interrupted
 * install can later be matched to its device by the device's mark and the recorded start time.
 * Removal reads that record and removes only the device whose mark agrees with it. It then deletes
 * the recorded driver store package, and removes the program folder and settings only if they were
 * added and no device of the cable is left. Every step reports in plain sentences, and removal
 * steps gather their failures instead of stopping.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using Galnevia.Host.Platform.Audio.Microphone;

namespace Galnevia.Host.Service.Setup.Drivers;

/// <summary>
/// How long the installation of the cable that carries the microphone may wait on the computer.
/// <c>Now</c> is the clock the attempt is told by, so the attempts may be simulated, not only
/// the computer's actual behaviour.
/// </summary>
public sealed record MicrophoneCableInstallOptions
{
    /// <summary>How long the setup program may take to install the cable.</summary>
    public TimeSpan InstallTimeout { get; init; } = TimeSpan.FromSeconds(120);

    /// <summary>How long it may take to remove the cable again.</summary>
    public TimeSpan RemoveTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>How long it may take Windows to start a new device after its driver bound to it.</summary>
    public TimeSpan StartTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long the endpoints of the cable may take to settle after the install.</summary>
    public TimeSpan EndpointTimeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>How often Windows is asked again while something is anticipated.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>The clock the attempt told itself by; the computer's when nothing is given.</summary>
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
}

/// <summary>
/// The setup program of the cable of the microphone, which the build of Galnevia carries in the
/// directory next to this installer. Whoever builds Galnevia takes it from VB-Audio before putting
/// it into the directory, and the checksum is the one of the file as it was downloaded.
/// </summary>
public static class VbCablePackage
{
    /// <summary>The directory in the package, next to this installer, that holds the cable of the microphone.</summary>
    public const string FolderName = "cable";

    /// <summary>The setup program the package carries.</summary>
    public const string SetupFileName = "VBCABLE_Setup_x64.exe";

    /// <summary>The SHA-256 of that program, as it was downloaded from VB-Audio.</summary>
    public const string SetupSha256 = "734c35dfa6d98f48782a451633ceb471166ec70d60482fd89a1123d0ee3c4f41";

    /// <summary>
    /// The checksums of the setup programs an earlier Galnevia installed: their devices and
    /// registry entries are removed all the same. Empty so far — every released build still
    /// carries the one program.
    /// </summary>
    public static IReadOnlyList<string> EarlierSetupSha256 { get; } = [];

    /// <summary>The complete set of what the package carries.</summary>
    public static IReadOnlyList<string> ProgramFiles { get; } =
    [
        "pin_in.ico", "pin_out.ico", "VBCABLE_ControlPanel.exe", SetupFileName, "vbMmeCable64_win10.inf"
    ];

    /// <summary>The arguments of the installation, the program's own.</summary>
    public const string InstallArguments = "-i -h";

    /// <summary>The arguments of the removal.</summary>
    public const string RemoveArguments = "-u -h";

    /// <summary>Where the cable comes from.</summary>
    public const string Origin = "www.vb-cable.com";

    /// <summary>The folder the setup program creates: <c>ProgramFiles\VB\CABLE</c>.</summary>
    public const string ProgramFolderName = "CABLE";

    /// <summary>The folder above the program's folder.</summary>
    public const string MakerFolderName = "VB";

    /// <summary>The registry key the program keeps under the software of its maker.</summary>
    public const string MakerRegistryKey = "SOFTWARE\\VB-Audio";

    /// <summary>The name of the key below that the controller keeps.</summary>
    public const string SettingsKeyName = "Cable";
}

/// <summary>
/// Installs and takes away the cable that carries the microphone of a remote desktop: VB-CABLE
/// of VB-Audio. The cable is installed with the setup program VB-Audio publishes, and taken away
/// with the same program — what it has done, not what should have been done.
/// </summary>
public sealed class VbCableInstaller : IMicrophoneCableInstaller
{
    /// <summary>
    /// Tolerance on both sides of the window in CameWithTheProgram. File times and TimeSpan ticks
    /// are both 100 ns units, so 5 s is 50,000,000 ticks added directly to the recorded start.
    /// </summary>
    private static readonly TimeSpan ClockSlack = TimeSpan.FromSeconds(5);

    /// <summary>The cables looked for on the computer, in this order.</summary>
    private static readonly MicrophoneCableKind[] Kinds = [MicrophoneCableKind.GalneviaDriver, MicrophoneCableKind.VbCable];

    /// <summary>The hardware identifier of this cable's device.</summary>
    internal static string HardwareId => MicrophoneCableKinds.HardwareIds(MicrophoneCableKind.VbCable)[0];

    /// <summary>
    /// The display name of the VbCable kind, used in every message here except those of removing a
    /// record of another kind.
    /// </summary>
    private static string Product => MicrophoneCableKinds.ProductName(MicrophoneCableKind.VbCable);

    /// <summary>
    /// The device API finds, queries and removes devices and driver packages. The package source
    /// unpacks the bundled program. The program object runs and judges setup files and handles the
    /// folder and settings. The audio object reads the defaults and settles the endpoints.
    /// </summary>
    private readonly IDeviceInstallApi _devices;
    private readonly IVbCablePackageSource _package;
    private readonly IVbCableProgram _program;
    private readonly ICableAudio _audio;
    private readonly MicrophoneCableInstallOptions _options;

    public VbCableInstaller(
        IDeviceInstallApi devices,
        IVbCablePackageSource package,
        IVbCableProgram program,
        ICableAudio audio,
        MicrophoneCableInstallOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(audio);
        _devices = devices;
        _package = package;
        _program = program;
        _audio = audio;
        // With no options given, the limits are 120 s install, 60 s removal, 30 s start, 20 s
        // endpoints, a 250 ms poll and the UTC clock.
        _options = options ?? new MicrophoneCableInstallOptions();
    }

    /// <summary>Says whether this build of Galnevia carries its own cable.</summary>
    public bool CarriesCable => _package.IsCarried;

    /// <summary>
    /// The callback persists each new state of the record as it arises, so a crash between steps
    /// leaves the last written state. Only the exception types listed in the filter below become a
    /// Failed result; cancellation and anything else propagate to the caller.
    /// </summary>
    public MicrophoneCableResult Install(
        MicrophoneCableRecord? earlier, Action<MicrophoneCableRecord> record, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);
        var says = new List<string>();

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only a record of the VbCable kind carries its added folder, added settings and
            // driver package forward into the new record; a record of any other kind is ignored
            // here.
            var mine = earlier?.Kind == MicrophoneCableKind.VbCable ? earlier : null;

            // A cable of either kind that is already on the computer is left where it is,
            // whoever installed it. One that is not there is put there by the setup program
            // this build of Galnevia carries; a build that carries none goes no further.
            var own = FindCable();
            // Nothing is run when a cable is found, though AlreadyThere may still complete or
            // close an unfinished record.
            if (own is { } found)
                return AlreadyThere(found.Kind, found.InstanceId, mine, record, says);

            // False means this build carries no package, which gives the NoSource outcome rather
            // than a failure.
            if (!_package.Unpack())
            {
                // This build carries no cable, so the host stays without a microphone for
                // redirected devices.
                say("this PC has no cable to carry the microphone of a client, and this build of Galnevia carries none: the host "
                  + "has no microphone for redirected devices until " + Product + " is installed (" + VbCablePackage.Origin
                  + "; run the setup again then)");
                return new MicrophoneCableResult(MicrophoneCableOutcome.NoSource, says, RestartRequired: false);
            }

            var setup = Path.Combine(_package.Directory, VbCablePackage.SetupFileName);
            // Any result other than the package's own, including an earlier package's program,
            // stops here before anything is recorded.
            if (_program.Look(setup) != VbCableSetupFile.OfThePackage)
            {
                say(Product + " was not installed: '" + setup + "' is not the setup program this build of Galnevia was made with");
                return new MicrophoneCableResult(MicrophoneCableOutcome.Failed, says, RestartRequired: false);
            }

            // The defaults the host has now are the ones the endpoints are settled against
            // once the setup program is done.
            var defaults = _audio.ReadDefaults();
            // The token is not passed to RunSetup, so once the setup program starts, cancellation
            // only reaches Settle.
            cancellationToken.ThrowIfCancellationRequested();

            var acquisitionLeftAWarning = RunSetup(setup, mine, record, says);
            // Null means no device appeared; RunSetup has already written the record and the
            // message.
            if (acquisitionLeftAWarning is null)
                return new MicrophoneCableResult(MicrophoneCableOutcome.Failed, says, RestartRequired: false);

            // The endpoints are settled against the defaults read before the program ran, and
            // their messages follow the install message.
            says.AddRange(_audio.Settle(defaults, _options.EndpointTimeout, cancellationToken));
            return new MicrophoneCableResult(MicrophoneCableOutcome.Installed, says, acquisitionLeftAWarning.Value);
        }
        catch (Exception ex) when (ex is DeviceApiException or TimeoutException or InvalidOperationException
                                       or InvalidDataException or IOException or UnauthorizedAccessException
                                       or System.ComponentModel.Win32Exception)
        {
            // Trailing whitespace and periods are cut so the message reads as one clause; for
            // example "Access is denied. " becomes "Access is denied".
            say(Product + " was not installed: " + ex.Message.TrimEnd().TrimEnd('.'));
            return new MicrophoneCableResult(MicrophoneCableOutcome.Failed, says, RestartRequired: false);
        }

        void say(string text) => says.Add(text);
    }

    public MicrophoneCableRemoval Remove(MicrophoneCableRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A VbCable record is removed through its setup program. A record of any other kind is
        // removed only through the device API and its driver package, never touching a folder or
        // settings.
        return record.Kind == MicrophoneCableKind.VbCable
            ? RemoveCable(record)
            : RemoveDeviceOfAnEarlierSetup(record);
    }

    /// <summary>
    /// The cable that is installed on the computer, if there is one, with the kinds looked for
    /// in the order of <see cref="Kinds"/>. Either kind counts as being there, carrying the
    /// microphone or not.
    /// </summary>
    private (MicrophoneCableKind Kind, string InstanceId)? FindCable()
    {
        // The own driver is looked for before VbCable, so when both are present its device is the
        // one reported. Within a kind, the first hardware identifier with any device wins, and its
        // first instance is taken.
        foreach (var kind in Kinds)
            foreach (var hardwareId in MicrophoneCableKinds.HardwareIds(kind))
            {
                var instances = _devices.FindDevices(hardwareId);
                // A null list and an empty one both mean that identifier has no device.
                if (instances is { Count: > 0 })
                    return (kind, instances[0]);
            }
        return null;
    }

    /// <summary>
    /// A cable — of either kind — is on the computer: that is said, and whether its device works.
    /// An unfinished record is completed when the device came with the setup program it names,
    /// and otherwise put away as one that owns no device.
    /// </summary>
    private MicrophoneCableResult AlreadyThere(
        MicrophoneCableKind kind, string instanceId, MicrophoneCableRecord? earlier,
        Action<MicrophoneCableRecord> record, List<string> lines)
    {
        // An unfinished record: the setup program ran, but its result was never recorded.
        if (earlier is not null && IsUnfinished(earlier))
        {
            // The found device is attributed to the record only if it is of the VbCable kind and
            // its mark falls within the setup's time window; anything else is left as somebody
            // else's.
            if (kind == MicrophoneCableKind.VbCable && CameWithTheProgram(earlier, instanceId))
            {
                // Describe fills in the instance, so the record no longer counts as unfinished;
                // the start time is dropped because the window is no longer needed.
                record(Describe(earlier, instanceId) with { SetupStarted = null });
                lines.Add(Product + " was installed by a setup that was interrupted: its device " + instanceId
                          + " is on record now");
            }
            else
            {
                // With DeviceCreated false, a later removal skips the device but still deletes a
                // recorded package. It removes the added folder and settings only while no device
                // of the cable's identifier is found.
                record(earlier with { DeviceCreated = false, SetupStarted = null });
            }
        }

        lines.Add(MicrophoneCableKinds.ProductName(kind) + " is installed on this PC and carries the microphone");
        // A null status (device gone) adds nothing; only a device that reports but is not working
        // gets the extra line, described by its problem code or else as not started.
        if (_devices.GetStatus(instanceId) is { IsWorking: false } state)
            lines.Add("its device " + instanceId + " is not working ("
                      + (state.HasProblem ? DeviceProblems.Describe(state.ProblemCode) : "it is not started") + "): "
                      + "the host has no microphone for redirected devices until it works, and a restart of Windows may be all it needs");
        return new MicrophoneCableResult(MicrophoneCableOutcome.AlreadyThere, lines, RestartRequired: false);
    }

    /// <summary>
    /// A record written before the setup program ran and not completed since: it says a device
    /// was created but names none yet.
    /// </summary>
    private static bool IsUnfinished(MicrophoneCableRecord record) =>
        record.DeviceCreated && string.IsNullOrWhiteSpace(record.InstanceId);

    /// <summary>
    /// Says whether the device appeared while the setup program of the unfinished record ran:
    /// its mark lies between the start of the setup and the end of its time limit, with some
    /// slack on either side.
    /// </summary>
    private bool CameWithTheProgram(MicrophoneCableRecord unfinished, string instanceId)
    {
        // The start of the setup and the device's mark are both file times.
        if (!long.TryParse(unfinished.SetupStarted, NumberStyles.None, CultureInfo.InvariantCulture, out var began)
            || !long.TryParse(MarkOf(instanceId), NumberStyles.None, CultureInfo.InvariantCulture, out var appeared))
            return false;
        // Both values must be plain digits (NumberStyles.None), or the device is not attributed.
        // With the defaults and a start at file time B, marks from B − 50,000,000 to B +
        // 1,250,000,000 ticks count, so a device marked 130 s after B is treated as another's.
        return appeared >= began - ClockSlack.Ticks                               // The device tree's clock is not exactly the controller's.
               && appeared <= began + _options.InstallTimeout.Ticks + ClockSlack.Ticks; // Not a cable that came later.
    }

    /// <summary>
    /// Runs the setup program of the cable and says whether something is left that is worth a
    /// warning; <c>null</c> when the install failed — what was said and recorded is already
    /// written.
    /// </summary>
    private bool? RunSetup(
        string setup, MicrophoneCableRecord? earlier, Action<MicrophoneCableRecord> record, List<string> lines)
    {
        // What was there already is told apart — beforehand — from what the setup program brings
        // along: only the part that is its own may be taken away again.
        var hadFolder = _program.HasProgramFolder();
        // Both are read before the record is written. A folder or settings that were already
        // present count as added only if an earlier record already said so.
        var hadSettings = _program.HasSettings();

        // The record is written before the program runs, so an interrupted setup is still on record.
        var deviceRecord = new MicrophoneCableRecord
        {
            Kind = MicrophoneCableKind.VbCable,
            DeviceCreated = true,                       // Until the program says otherwise.
            SetupStarted = _options.Now().ToFileTime().ToString(CultureInfo.InvariantCulture),
            DriverStoreInf = earlier?.DriverStoreInf,
            ProgramFolderAdded = earlier?.ProgramFolderAdded == true || !hadFolder,
            SettingsAdded = earlier?.SettingsAdded == true || !hadSettings,
        };
        // Written with DeviceCreated true and no instance, which is exactly the shape IsUnfinished
        // recognises, and with the start time the window in CameWithTheProgram is measured from.
        record(deviceRecord);

        int? code;
        try
        {
            // Run gives the exit code, or null when the time limit ended the program.
            code = _program.Run(setup, VbCablePackage.InstallArguments, _options.InstallTimeout);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // The program could not be run: what it may have left is recorded without a device.
            record(WithoutACable(deviceRecord, earlier, hadFolder, hadSettings));
            // A plain rethrow keeps the original stack, and Install's filter then turns the listed
            // exception types into a Failed result.
            throw;
        }

        // With the 120 s default a timeout reads "did not end within 120 s and was ended".
        var said = code is null ? $"did not end within {_options.InstallTimeout.TotalSeconds:0} s and was ended" : $"ended with the code {code.Value}";

        // The sign of an install: a device of the cable's identifier.
        var created = _devices.FindDevices(HardwareId);
        // The exit code does not decide the outcome: a device of the cable's identifier does, so a
        // nonzero code with a device still counts as installed.
        if (created is not { Count: > 0 })
        {
            // WithoutACable checks the folder and settings again after the run, so whatever the
            // program created without a device is still recorded as added.
            record(WithoutACable(deviceRecord, earlier, hadFolder, hadSettings));
            lines.Add(Product + " was not installed: its setup program " + said + " and left no device");
            return null;
        }

        // If several instances exist, only the first is recorded and later removed.
        var instanceId = created[0];
        // The instance, its mark and its published package go on record, and dropping the start
        // time ends the unfinished state.
        record(Describe(deviceRecord, instanceId) with { SetupStarted = null });
        lines.Add(Product + " of VB-Audio installed by its own setup program, device " + instanceId
                  + " (" + Product + " is a donationware, all participations are welcome: " + VbCablePackage.Origin + ")");
        // A null code also passes this test, which adds the timeout sentence.
        if (code != 0) lines.Add("its setup program " + said);

        // True from RunSetup means installed with a warning left; false means installed with none.
        if (!WaitForStart(instanceId))
        {
            // The installation is over: a device that has not started yet needs a restart of
            // Windows, not a setup program started again.
            lines.Add("its device has not started yet; Windows may want a restart");
            return true;
        }
        return false;
    }

    /// <summary>
    /// The record of a setup program that is not judged as installed: no device, and what is
    /// left of the folder and the settings is what this attempt or an earlier one brought.
    /// </summary>
    private MicrophoneCableRecord WithoutACable(
        MicrophoneCableRecord added, MicrophoneCableRecord? earlier, bool folderWasThere, bool settingsWereThere) =>
        added with
        {
            DeviceCreated = false,
            SetupStarted = null,
            ProgramFolderAdded = earlier?.ProgramFolderAdded == true || !folderWasThere && _program.HasProgramFolder(),
            SettingsAdded = earlier?.SettingsAdded == true || !settingsWereThere && _program.HasSettings(),
        };

    /// <summary>The device of the cable as the record should give it back, with what was known of it.</summary>
    private MicrophoneCableRecord Describe(MicrophoneCableRecord record, string instanceId) => record with
    {
        DeviceCreated = true,
        InstanceId = instanceId,
        DeviceMark = MarkOf(instanceId) is { Length: > 0 } mark ? mark : null,
        DriverStoreInf = PackageOf(instanceId) ?? record.DriverStoreInf,
    };

    /// <summary>
    /// A device API failure gives null, the same as a missing device; callers read null as "gone".
    /// </summary>
    private string? MarkOf(string instanceId)
    {
        try { return _devices.GetNodeMark(instanceId, HardwareId); }
        catch (DeviceApiException) { return null; }
    }

    private string? PackageOf(string instanceId)
    {
        // An empty package name counts as none, so Describe keeps the package already on the
        // record.
        try { return _devices.GetPublishedInf(instanceId) is { Length: > 0 } inf ? inf : null; }
        catch (DeviceApiException) { return null; }
    }

    /// <summary>
    /// Waits until the device has started, and says it has not when the device is gone, needs a
    /// restart of Windows or has not started in time.
    /// </summary>
    private bool WaitForStart(string instanceId)
    {
        // Status is checked before the timer, so even a zero StartTimeout makes one query. With
        // the defaults, about 120 queries are made at most.
        var timer = Stopwatch.StartNew();
        while (true)
        {
            var status = _devices.GetStatus(instanceId);
            if (status is { IsWorking: true })
                return true;
            // No status means the device is gone, so waiting longer cannot help.
            if (status is null)
                return false;
            if (status is { HasProblem: true, ProblemCode: 14 })     // The device needs a restart of Windows.
                return false;
            if (timer.Elapsed >= _options.StartTimeout)
                return false;
            // Blocks the calling thread; no cancellation reaches this loop.
            Thread.Sleep(_options.PollInterval);
        }
    }

    /// <summary>
    /// Each step runs inside Attempt, so a failing step is noted and later steps still run. The
    /// only exception is the folder and settings step, which needs no failures at all.
    /// </summary>
    private MicrophoneCableRemoval RemoveCable(MicrophoneCableRecord record)
    {
        var lines = new List<string>();
        var failures = new List<string>();
        var restart = false;
        // Once set, this keeps the driver package, program folder and settings in place, since
        // they may serve another install.
        var somebodyElses = false;
        // May be filled in through ref by RemoveDeviceOfTheSetup when the record named no package.
        var published = record.DriverStoreInf;

        if (record.DeviceCreated)
            Attempt("remove " + Product, () =>
            {
                // A DeviceApiException from GetNodeMark here is caught by Attempt and becomes a
                // failure.
                var (instanceId, ours) = FindRecordedDevice(record);
                switch (instanceId)
                {
                    // FindRecordedDevice never returns a missing instance marked as ours, so this
                    // always reports the device as gone.
                    case null:
                        if (!ours) lines.Add(Product + " was not on this PC any more");
                        break;
                    // A device is present, but its mark differs or it came outside the setup's
                    // window.
                    case var _ when !ours:
                        somebodyElses = true;
                        lines.Add("the " + Product + " on this PC is not the one the setup had installed (it came at another time): it is left where it is");
                        break;
                    // Only the recorded device reaches the setup program's removal; that step
                    // decides the restart and can still find the cable replaced.
                    default:
                        (restart, somebodyElses) = RemoveDeviceOfTheSetup(instanceId, ref published, lines);
                        break;
                }
            }, failures);

        // The package is deleted even when the record had no device or the device step failed,
        // unless the device belongs to someone else; a pending restart lets a package still in use
        // be forced out.
        if (published is { Length: > 0 } && !somebodyElses)
            DeleteRecordedPackage(published, restart, lines, failures);

        // What the setup program added beyond the device and its package is taken away only
        // when no device of the cable is left.
        if (!somebodyElses && failures.Count == 0 && (record.ProgramFolderAdded || record.SettingsAdded))
            Attempt("delete what the removal of " + Product + " leaves behind", () =>
            {
                // If any device of the identifier remains, nothing is removed and no failure is
                // noted.
                if (_devices.FindDevices(HardwareId).Count > 0) return;
                if (record.ProgramFolderAdded) _program.RemoveProgramFolder();
                if (record.SettingsAdded) _program.RemoveSettings();
            }, failures);

        // Failures are joined and a single final period is kept: ["could not X: boom."] gives "…
        // was not removed completely: could not X: boom.".
        return new MicrophoneCableRemoval(lines, restart, failures.Count == 0 ? null : Product + " was not removed completely: "
                                                                            + string.Join("; ", failures).TrimEnd('.') + ".");
    }

    /// <summary>
    /// The instance a record of the cable names, and whether the device of this cable's identifier
    /// on the computer is the one the build of Galnevia recorded. An unfinished record names no
    /// instance yet: whether the cable on the computer is the setup program's is told by the
    /// time it came.
    /// </summary>
    private (string? InstanceId, bool Ours) FindRecordedDevice(MicrophoneCableRecord record)
    {
        // An unfinished record has no instance, so ownership is judged by the time the device
        // appeared.
        if (IsUnfinished(record))
        {
            var created = _devices.FindDevices(HardwareId);
            // Only the first instance is considered.
            return created.Count == 0 ? (null, false) : (created[0], CameWithTheProgram(record, created[0]));
        }

        // The caller only comes here with DeviceCreated set, and a record that is not unfinished
        // then always names an instance, so the null-forgiving access holds.
        var mark = _devices.GetNodeMark(record.InstanceId!, HardwareId);
        // The device counts as ours when either side has no mark or the two marks match exactly. A
        // record saved without a mark therefore accepts any device at that instance.
        return mark is null
            ? (null, false)     // The recorded device is gone.
            : (record.InstanceId!, string.IsNullOrEmpty(record.DeviceMark) || mark.Length == 0 || string.Equals(mark, record.DeviceMark, StringComparison.Ordinal));
    }

    /// <summary>
    /// Takes away the device of the program's own install with the program's own removal; says
    /// whether Windows needs a restart, and whether the device belongs to somebody else and is
    /// left where it is.
    /// </summary>
    private (bool RestartNeeded, bool NotOurs) RemoveDeviceOfTheSetup(
        string instanceId, ref string? published, List<string> lines)
    {
        // Look sorts the installed setup program into the package's own, an earlier package's, or
        // another.
        var setup = _program.Look(_program.InstalledSetupPath);
        if (setup == VbCableSetupFile.Other)
        {
            // Another version of the cable replaced the one the setup installed: it is not ours to remove.
            lines.Add("the " + Product + " on this PC was replaced by another version since the setup installed it (its setup program is not one of Galnevia's): it is left where it is, and the list of installed applications of Windows removes it");
            // NotOurs set keeps the caller from deleting the package, folder and settings.
            return (false, true);
        }

        // The package is read before the device is removed, after which it could no longer be
        // asked.
        if (string.IsNullOrEmpty(published))
            published = PackageOf(instanceId);

        // The setup program that removes the cable: an earlier one that was installed, else the
        // one this build carries, else the installed one of this build.
        var uninstaller = setup is VbCableSetupFile.OfAnEarlierPackage ? _program.InstalledSetupPath
            : _program.Look(Path.Combine(_package.Directory, VbCablePackage.SetupFileName)) == VbCableSetupFile.OfThePackage ? Path.Combine(_package.Directory, VbCablePackage.SetupFileName)
            : setup == VbCableSetupFile.OfThePackage ? _program.InstalledSetupPath
            : null;

        // No setup program is left to remove the cable with: Windows removes the device.
        if (uninstaller is null)
        {
            // Reached when neither the installed path nor the package holds a recognised setup
            // program. The device API's result is passed back as whether a restart is needed.
            var removed = _devices.RemoveDevice(instanceId);
            lines.Add("no setup program of " + Product + " was left on this PC to remove it with: Windows removed its device " + instanceId
                      + ", and an entry in the list of installed applications may be left");
            return (removed, false);
        }

        // The exit code only goes into a message; whether the device is still there decides the
        // next step.
        var code = _program.Run(uninstaller, VbCablePackage.RemoveArguments, _options.RemoveTimeout);

        // A device API failure also gives null here, so it is read as the device being gone.
        if (MarkOf(instanceId) is null)     // The device is gone.
        {
            lines.Add(Product + " was removed by its own setup program");
            return (false, false);
        }

        // The device the setup program left is removed directly, and that call's result becomes
        // the restart flag.
        var removedByDeviceApi = _devices.RemoveDevice(instanceId);
        lines.Add("the setup program of " + Product + " " + (code is null ? "did not end in time and was ended" : $"ended with the code {code.Value}")
                  + " and left its device " + instanceId + ", which Windows removed");
        return (removedByDeviceApi, false);
    }

    /// <summary>
    /// Removes a device of another cable kind through the device API and its driver package only;
    /// folder and settings are not part of such a record.
    /// </summary>
    private MicrophoneCableRemoval RemoveDeviceOfAnEarlierSetup(MicrophoneCableRecord record)
    {
        var product = MicrophoneCableKinds.ProductName(record.Kind);
        // Only the first hardware identifier of the recorded kind is used to check the mark.
        var hardwareId = MicrophoneCableKinds.HardwareIds(record.Kind)[0];
        var lines = new List<string>();
        var failures = new List<string>();
        var restart = false;
        var somebodyElses = false;

        if (record.DeviceCreated)
        {
            // A record that claims a device but names none cannot be matched, so that is noted as
            // a failure, and the package step still runs.
            if (record.InstanceId is { } instanceId && !string.IsNullOrWhiteSpace(instanceId))
                Attempt("remove the device " + instanceId, () =>
                {
                    var mark = _devices.GetNodeMark(instanceId, hardwareId);
                    if (mark is null) { lines.Add("the " + product + " was not on this PC any more"); return; }
                    // The same mark rule as FindRecordedDevice, with no time window: a missing
                    // mark on either side counts as a match.
                    if (!string.IsNullOrEmpty(record.DeviceMark) && mark.Length > 0 && !string.Equals(mark, record.DeviceMark, StringComparison.Ordinal))
                    {
                        somebodyElses = true;
                        lines.Add("the " + product + " on this PC is not the one the setup had installed: it is left where it is");
                        return;
                    }
                    // Once any removal asks for a restart, the flag stays set.
                    restart |= _devices.RemoveDevice(instanceId);
                    lines.Add("the " + product + " that the setup had installed was removed");
                }, failures);
            else
                failures.Add("the record says the setup brought the device of the cable but not which one");
        }

        // As in RemoveCable, the package stays when the device found was someone else's.
        if (record.DriverStoreInf is { Length: > 0 } published && !somebodyElses)
            DeleteRecordedPackage(published, restart, lines, failures);

        // Same shape as RemoveCable's message, starting with "The" and the name of the record's
        // kind.
        return new MicrophoneCableRemoval(lines, restart, failures.Count == 0 ? null : $"The {product} was not removed completely: "
                                                                            + string.Join("; ", failures).TrimEnd('.') + ".");
    }

    private void DeleteRecordedPackage(
        string published, bool deviceRemovalPending, List<string> lines, List<string> failures)
    {
        // Only names shaped like "oem12.inf" are accepted: "oem.inf" is too short and "oemA.inf"
        // has a non-digit. Any other recorded name is refused rather than passed to the delete.
        if (!IsPublishedName(published))
        {
            failures.Add("the record names '" + published + "' as the driver package, which is not a name in the driver store (oemNN.inf); it was left alone");
            return;
        }

        Attempt("delete the driver package " + published + " from the driver store", () =>
        {
            // A package still in use after a possible forced delete is reported but not counted as
            // a failure.
            if (DeletePackage(published, deviceRemovalPending) == DriverStoreRemoval.InUse)
                lines.Add("the driver package " + published + " is used by another device and stays in the driver store");
        }, failures);
    }

    /// <summary>How often the deletion of a driver package is tried.</summary>
    private const int PackageDeletionAttempts = 6;

    /// <summary>
    /// Up to six tries. The first five DeviceApiExceptions each wait one poll interval (250 ms by
    /// default, so about 1.25 s in all), and the sixth reaches Attempt.
    /// </summary>
    private DriverStoreRemoval DeletePackage(string published, bool deviceRemovalPending)
    {
        for (int attempt = 1; ; attempt++)
            try
            {
                // A forced delete is only tried when the first, unforced delete reports the
                // package in use and a device removal is pending a restart.
                var removal = _devices.DeleteDriverPackage(published, force: false);

                // A package still in use by a device whose removal is pending is deleted with force.
                return removal == DriverStoreRemoval.InUse && deviceRemovalPending
                    ? _devices.DeleteDriverPackage(published, force: true)
                    : removal;
            }
            catch (DeviceApiException) when (attempt < PackageDeletionAttempts)
            {
                // The closing devices are given a moment.
                Thread.Sleep(_options.PollInterval);
            }
    }

    /// <summary>Whether the name is one the driver store gives a package: oemNN.inf.</summary>
    private static bool IsPublishedName(string name) =>
        name.Length > "oem.inf".Length
        && name.StartsWith("oem", StringComparison.OrdinalIgnoreCase)
        && name.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)
        && name[3..^4].All(char.IsAsciiDigit);

    /// <summary>
    /// Runs one step of a removal; a failure is noted and the removal goes on.
    /// </summary>
    private static void Attempt(string what, Action action, List<string> failures)
    {
        // Cancellation and out-of-memory are not caught, so they end the whole removal; everything
        // else becomes a failure line.
        try { action(); }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // The failure line is "could not " plus the step and the exception's message, which
            // RemoveCable later joins.
            failures.Add("could not " + what + ": " + ex.Message);
        }
    }
}

/// <summary>
/// Bounds a blocking call by waiting on a separate thread instead of cancelling the call itself.
/// </summary>
internal static class TimeLimitedCall
{
    /// <summary>
    /// Runs the function and waits for it only for the time given: the computer hands out no
    /// cancellation, so a wedged call is left running on a thread that is no longer waited for.
    /// </summary>
    public static T Run<T>(Func<T> function, TimeSpan timeout, string description)
    {
        ArgumentNullException.ThrowIfNull(function);
        T? value = default;
        Exception? failure = null;
        // Any exception is caught on the worker thread and stored, so it can be raised again on
        // the caller's thread.
        var thread = new Thread(() => { try { value = function(); } catch (Exception ex) { failure = ex; } })
        { IsBackground = true, Name = description };
        thread.Start();

        // When Join gives up, the thread keeps running, and whatever it later stores is never
        // read.
        if (!thread.Join(timeout))
            throw new TimeoutException(description + " did not return within " + timeout.TotalSeconds.ToString("0.###") + " s; "
                                       + "it was left running.");
        // ExceptionDispatchInfo rethrows with the worker's original stack trace.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        // Reached only after a normal return, so value holds the function's result.
        return value!;
    }
}
