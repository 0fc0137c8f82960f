/*
 * Installs the virtual display driver, and later removes what an install recorded. Install runs
 * one InstallRun per call. That run verifies the package against the pins, trusts the certificate
 * in the root and publisher stores, and finds or creates the device node. It then installs the
 * driver by hardware id, records the published package and the node mark, and polls until a device
 * works or needs a restart. Each addition reaches the caller's record callback as it happens, and
 * Remove reads that record back, undoing the device, the package and the certificates in that
 * order.
 */
namespace Galnevia.Host.Service.Setup.Drivers;

/// <summary>
/// Installs the virtual display driver, or takes it off again.
/// </summary>
/// <remarks>
/// <para>
/// The driver is <c>SudoVDA</c>. It is reached through a software device node
/// with the hardware id <c>root\sudomaker\sudovda</c>, which this setup creates
/// when none exists and then binds to the driver. Windows loads the driver only
/// when its certificate is trusted in the local machine's trusted root
/// authorities and trusted publishers, so it is added to both.
/// </para>
/// <para>
/// Each change is reported through the record as soon as it is made. Removal
/// undoes only what the record says this setup added: the device node it
/// created, the driver package that was not in the driver store before, and the
/// certificate in each store it was added to, taken out by thumbprint.
/// </para>
/// </remarks>
public sealed class DisplayDriverInstaller : IDisplayDriverInstaller
{
    /// <summary>
    /// Adds and removes the driver certificate in the machine stores; the bool from Add decides
    /// whether a store is recorded as this setup's addition.
    /// </summary>
    private readonly ICertificateTrust _trust;
    /// <summary>
    /// How many times DeletePackage tries: the first five DeviceApiExceptions are each waited out
    /// for PollInterval, and the sixth is let through to Attempt.
    /// </summary>
    private const int PackageDeletionAttempts = 6;
    /// <summary>
    /// Finds, creates, binds and removes device nodes and driver packages, and reports node status,
    /// marks and published INF names.
    /// </summary>
    private readonly IDeviceInstallApi _devices;
    /// <summary>
    /// Supplies PollInterval, InstallTimeout and StartTimeout; the public constructor passes a
    /// default instance when the caller gives none.
    /// </summary>
    private readonly DisplayDriverInstallOptions _options;
    /// <summary>
    /// The thumbprint and per-file digests the package is loaded against before any store or device
    /// is touched.
    /// </summary>
    private readonly PackagePins _pins;

    /// <summary>
    /// The public entry always uses PackagePins.Pinned, so only the internal constructor can supply
    /// other package checks.
    /// </summary>
    public DisplayDriverInstaller(
        ICertificateTrust trust, IDeviceInstallApi devices,
        DisplayDriverInstallOptions? options = null)
        : this(trust, devices, options ?? new(), PackagePins.Pinned)
    { }

    /// <summary>
    /// The seam behind the public constructor, which supplies the pinned
    /// package checks.
    /// </summary>
    internal DisplayDriverInstaller(
        ICertificateTrust trust, IDeviceInstallApi devices,
        DisplayDriverInstallOptions options, PackagePins pins)
    {
        // All four dependencies are required; a null throws here rather than partway through an
        // install or removal.
        ArgumentNullException.ThrowIfNull(trust);
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(pins);
        _trust = trust;
        _devices = devices;
        _options = options;
        _pins = pins;
    }

    /// <inheritdoc/>
    public DisplayDriverInstallResult Install(
        string packageDirectory, Action<DisplayDriverRecord> record, CancellationToken cancellationToken)
    {
        // A null or empty directory is rejected before a run starts, so nothing is changed or
        // recorded.
        ArgumentException.ThrowIfNullOrEmpty(packageDirectory);
        ArgumentNullException.ThrowIfNull(record);

        // One run per call: the run accumulates what it adds and reports each
        // addition as soon as it is certain, so an interruption still leaves the
        // record honest about what is on the machine.
        return new InstallRun(this, record, cancellationToken).Execute(packageDirectory);
    }

    /// <inheritdoc/>
    public bool Remove(DisplayDriverRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Each step's failure is collected here instead of ending the removal, so a failed device
        // removal still lets the package and certificate steps be attempted.
        var failures = new List<string>();
        // Set when removing the device reports that Windows needs a restart. DeletePackage reads
        // it to decide on a forced delete, and it is also the return value.
        var restart = false;
        // Set when the recorded node now carries a different mark; it keeps both certificates in
        // place.
        var somebodyElsesDevice = false;

        // The device first, because it is what the package is the driver of. A
        // record that says the setup created the device but does not say which
        // node cannot be acted on: taking some other node would remove a device
        // this setup did not create, so that is left for a person to look at and
        // is said so.
        if (record.DeviceCreated)
        {
            // A null, empty or whitespace instance id goes to the else branch, which adds a
            // failure instead of acting.
            if (record.InstanceId is { } instanceId && !string.IsNullOrWhiteSpace(instanceId))
            {
                Attempt($"remove the device node {instanceId}", () =>
                {
                    // Gone has no case: a node that no longer exists needs nothing removed and is
                    // not counted as a failure.
                    switch (Look(record, instanceId))
                    {
                        case RecordedNode.TheSetups:
                            // Or-ed so that a restart, once required, stays required.
                            restart |= _devices.RemoveDevice(instanceId);
                            break;
                        case RecordedNode.SomebodyElses:
                            // A node that is there now and does not carry the recorded
                            // mark is not the one this setup created.
                            somebodyElsesDevice = true;
                            break;
                    }
                }, failures);
            }
            else
            {
                failures.Add("the record says the setup created the device node but not which one");
            }
        }

        // Then the package, whose name is the one the device reported when it was
        // bound, which is why that name is the thing that was recorded.
        if (record.DriverStoreInf is { Length: > 0 } published)
        {
            // A name that is not of the driver store's form is not given to the
            // tool, because a package would then be taken by whatever the name
            // happens to spell.
            if (!IsPublishedName(published))
            {
                // Example: a record naming 'SudoVDA.inf' lands here and no deletion is attempted,
                // while 'oem12.inf' goes on to DeletePackage.
                failures.Add($"the record names '{published}' as the driver package, which is not a name in the driver store (oemNN.inf); it was left alone");
            }
            else
            {
                // restart is read when the lambda runs, after the device step, so DeletePackage
                // already knows whether a device removal is pending.
                Attempt($"delete the driver package {published} from the driver store", () =>
                    DeletePackage(published, restart), failures);
            }
        }

        // A record without a thumbprint falls back to this literal, which is the same one
        // PackagePins.Pinned carries.
        var thumbprint = record.CertificateThumbprint ?? "3C918FC73525AD8B1521B6DB26B71F694277CC49";

        // Last, and only from the stores this setup added the certificate to. While
        // the device node belongs to someone else, the certificates are left for it.
        if (record.AddedToTrustedPublisher && !somebodyElsesDevice)
        {
            // Attempt turns a failing removal into a failure line, so the root store below is
            // still tried.
            Attempt("take the driver certificate out of the trusted publishers", () =>
                _trust.Remove(TrustStore.TrustedPublisher, thumbprint), failures);
        }

        // The same rule as the publisher store: the certificate is removed only when the record
        // says this setup added it here and the node is not someone else's.
        if (record.AddedToRoot && !somebodyElsesDevice)
        {
            Attempt("take the driver certificate out of the trusted root authorities", () =>
                _trust.Remove(TrustStore.Root, thumbprint), failures);
        }

        if (failures.Count > 0)
        {
            // The hint appears only in the failure message; on success the same fact is the return
            // value.
            var restartHint = restart
                ? " Windows needs a restart to finish removing the device."
                : string.Empty;
            // Example: failures 'could not A: x.' and 'could not B: y' become '...completely:
            // could not A: x.; could not B: y.', because only the final full stop is trimmed
            // before one is added.
            throw new InvalidOperationException(
                $"The virtual display driver was not removed completely: " +
                $"{string.Join("; ", failures).TrimEnd('.')}.{restartHint}");
        }

        // True means a device removal needs a restart to finish; false covers both nothing to
        // remove and a completed removal.
        return restart;
    }

    /// <summary>What Windows shows for the node the record is about, judged next to the record.</summary>
    private RecordedNode Look(DisplayDriverRecord record, string instanceId)
    {
        // Null means Windows has no such node and is read as Gone; any other value is compared
        // with the recorded mark.
        var mark = _devices.GetNodeMark(instanceId, "root\\sudomaker\\sudovda");
        // A mismatch counts only when both marks are non-empty, so a record without a mark, or a
        // node reporting an empty one, is taken as the setup's own. Example: recorded 'A' and
        // current 'B' give SomebodyElses; recorded empty and current 'B' give TheSetups.
        return mark is null
            ? RecordedNode.Gone
            : !string.IsNullOrEmpty(record.DeviceMark) && mark.Length > 0
                && !string.Equals(mark, record.DeviceMark, StringComparison.Ordinal)
                ? RecordedNode.SomebodyElses
                : RecordedNode.TheSetups;
    }

    /// <summary><c>oemNN.inf</c>, the only form the driver store gives its packages.</summary>
    private static bool IsPublishedName(string name)
    {
        // The name must be longer than the seven characters of 'oem.inf', so at least one
        // character sits between prefix and suffix; case is ignored.
        if (name.Length <= "oem.inf".Length
            || !name.StartsWith("oem", StringComparison.OrdinalIgnoreCase)
            || !name.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The slice between 'oem' and '.inf': 'oem12.inf' gives '12' and passes, while 'oemx.inf'
        // gives 'x' and fails.
        var digits = name[3..^4];
        return digits.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Deletes the package, retrying for a while, because right after a device
    /// is removed the driver store can refuse to delete its package for a moment.
    /// </summary>
    private void DeletePackage(string published, bool deviceRemovalPending)
    {
        // No loop bound here: the exception filter below ends the loop by letting the sixth
        // DeviceApiException escape.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // The first delete is not forced, so a package that is in use is forced out only
                // when a device removal is pending.
                var removal = _devices.DeleteDriverPackage(published, force: false);
                // A restart is what finishes taking a device away that Windows still
                // had a handle to. When that is pending and the package is still in
                // use, it is taken away by force.
                if (removal is DriverStoreRemoval.InUse && deviceRemovalPending)
                {
                    // The result of the forced call is not looked at; a DeviceApiException from it
                    // is retried in the same way as one from the first call.
                    _devices.DeleteDriverPackage(published, force: true);
                }
                else if (removal is DriverStoreRemoval.InUse)
                {
                    // Still bound to a device that stays, so the package stays in the driver store.
                    throw new InvalidOperationException(
                        $"the package {published} is still in use by a device");
                }
                return;
            }
            catch (DeviceApiException) when (attempt < PackageDeletionAttempts)
            {
                // Waits PollInterval on the calling thread before the next try.
                Thread.Sleep(_options.PollInterval);
            }
        }
    }

    /// <summary>
    /// Runs one removal step and turns any failure except cancellation into a line in failures, so
    /// the remaining steps still run; cancellation escapes and ends the removal.
    /// </summary>
    private static void Attempt(string what, Action action, List<string> failures)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // User-facing note: step name plus Message only.
            failures.Add($"could not {what}: {ex.Message}");
        }
    }

    /// <summary>
    /// One run of <see cref="DisplayDriverInstaller.Install"/>. State it needs
    /// across steps is here rather than in parameters, so the steps read as the
    /// sequence they are.
    /// </summary>
    private sealed class InstallRun(
        DisplayDriverInstaller installer, Action<DisplayDriverRecord> notify, CancellationToken cancellationToken)
    {
        /// <summary>
        /// Starts empty and is replaced, never mutated, with each addition; it is both what notify
        /// receives and what the result carries.
        /// </summary>
        private DisplayDriverRecord _added = new();

        public DisplayDriverInstallResult Execute(string packageDirectory)
        {
            // A token that is already cancelled ends the run before anything is loaded, changed or
            // recorded.
            cancellationToken.ThrowIfCancellationRequested();

            // The whole package is checked against the pins before anything is
            // trusted or bound.
            var package = Step("verify the driver package", () =>
                VirtualDisplayPackage.Load(packageDirectory, installer._pins));
            // Disposed when Execute returns, after both stores have used it.
            using var certificate = Step("read the driver certificate", package.LoadCertificate);
            // Set without notify, so the thumbprint reaches the caller with the next Remember, or
            // only in the result if nothing else is added.
            _added = _added with { CertificateThumbprint = certificate.Thumbprint };

            // Each store is recorded as soon as the certificate was added to it, and
            // only when this run added it, so the uninstaller takes away nothing
            // that was there before.
            foreach (var (store, where) in Stores)
            {
                // Checked between stores, so a cancellation after the root store was recorded
                // leaves the publisher store untouched.
                cancellationToken.ThrowIfCancellationRequested();
                // Add returns false when the store already held the certificate, and then nothing
                // is recorded for that store.
                if (Step($"trust the driver certificate in the {where}", () => installer._trust.Add(store, certificate)))
                {
                    // Built from the current _added, so earlier additions stay in the record.
                    Remember(store is TrustStore.TrustedPublisher
                        ? _added with { AddedToTrustedPublisher = true }
                        : _added with { AddedToRoot = true });
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Searches by hardware id; any number of existing nodes can come back.
            var existing = Step("look for the device of the driver", () =>
                installer._devices.FindDevices("root\\sudomaker\\sudovda"));
            // These are the packages bound before this run; a package reported later that is on
            // this list was not added by this run and is never recorded.
            var publishedBefore = Step("look at the driver package of the existing device", () =>
                PublishedNames(existing));
            // A mutable copy, so a created node can be appended; WaitForStart polls every entry.
            var instances = existing.ToList();
            string instanceId;
            // existing is the list from before install, so creating a node does not make it
            // non-empty.
            if (existing.Count == 0)
            {
                // Created before the driver is bound to it, so the moment it exists is
                // the moment it is recorded: an interruption during the bind would
                // otherwise leave a device node the uninstaller does not know is its
                // own and so leaves it.
                instanceId = Step("create the device node", () =>
                    installer._devices.CreateDeviceNode(
                        VirtualDisplayPackage.ClassGuid, "Display", "root\\sudomaker\\sudovda"));
                instances.Add(instanceId);
                Remember(_added with { DeviceCreated = true, InstanceId = instanceId });
            }
            else
            {
                // An existing node is not this setup's to remove, so only its
                // instance is noted; the first one is the one looked at below.
                instanceId = existing[0];
                // Set without notify and without DeviceCreated, so Remove never touches this node.
                _added = _added with { InstanceId = instanceId };
            }

            cancellationToken.ThrowIfCancellationRequested();
            bool restartRequired;
            try
            {
                // Installs by hardware id with the verified INF, bounded by InstallTimeout; true
                // is Windows asking for a restart.
                restartRequired = installer._devices.InstallDriver(
                    "root\\sudomaker\\sudovda", package.InfPath, installer._options.InstallTimeout);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed installation may still have left the package in the
                // driver store, so it is recorded before the failure is reported.
                RememberPackageAfterFailure(instanceId, publishedBefore);
                // Example: an InstallTimeout of 90 s reads 'within 90 s', and one of 2.5 s reads
                // 'within 2.5 s'.
                var reason = ex is TimeoutException
                    ? $"Windows did not finish within {installer._options.InstallTimeout.TotalSeconds:0.###} s"
                    : ex.Message;
                // The original exception is kept as the cause, so the timeout or API error stays
                // reachable.
                throw Failure("install the driver package", reason, ex);
            }

            // The package the device reports rather than the INF that was handed
            // over, and recorded only when it was not there before this run.
            var published = Step("look at the driver package that was installed", () =>
                installer._devices.GetPublishedInf(instanceId))
                ?? throw Failure("find the installed driver package",
                    $"Windows reports no driver package for the device {instanceId}");
            // Example: publishedBefore holds 'oem7.inf' and the device now reports 'OEM7.inf', so
            // nothing is recorded and Remove will leave that package.
            if (!publishedBefore.Contains(published, StringComparer.OrdinalIgnoreCase))
            {
                Remember(_added with { DriverStoreInf = published });
            }

            // The mark is what tells a removal that the node is still the one this
            // run created.
            if (_added.DeviceCreated)
            {
                // Only a node this run created gets a mark; an existing node is never removed, so
                // it needs none.
                var mark = MarkOf(instanceId);
                // A null or empty mark is not recorded, and Look later treats a record without a
                // mark as the setup's own node.
                if (mark is { Length: > 0 })
                {
                    Remember(_added with { DeviceMark = mark });
                }
            }

            // Or-ed so a restart Windows asked for during install is kept even when WaitForStart
            // finds a working device.
            restartRequired |= WaitForStart(instances, restartRequired);

            // The record here can be ahead of the last notify by an InstanceId or thumbprint that
            // was set without one.
            return new DisplayDriverInstallResult(_added, restartRequired);
        }

        /// <summary>
        /// The node's mark, or none where Windows will not give it. A refusal
        /// leaves the record without a mark rather than failing a driver that is
        /// already bound.
        /// </summary>
        private string? MarkOf(string instanceId)
        {
            try
            {
                // The same hardware id Look passes, so the mark stored now and the one compared at
                // removal come from the same call.
                return installer._devices.GetNodeMark(instanceId, "root\\sudomaker\\sudovda");
            }
            catch (DeviceApiException)
            {
                // Only DeviceApiException becomes 'no mark'; any other exception still fails the
                // run.
                return null;
            }
        }

        /// <summary>The driver packages the given devices are bound to.</summary>
        private List<string> PublishedNames(IReadOnlyList<string> instanceIds)
        {
            var names = new List<string>();
            foreach (var instanceId in instanceIds)
            {
                // Existing nodes without a bound package add nothing to the list.
                if (installer._devices.GetPublishedInf(instanceId) is { } name)
                {
                    names.Add(name);
                }
            }
            return names;
        }

        /// <summary>
        /// Polls until one of the instances is working. Reports whether a restart
        /// is required, which is also the only acceptable outcome when Windows
        /// already said one is.
        /// </summary>
        private bool WaitForStart(IReadOnlyList<string> instanceIds, bool restartRequired)
        {
            // A device whose binding has to be rebuilt cannot be started until the
            // next start: there is no working state to wait for and polling for one
            // would only hold the setup up.
            var limit = restartRequired ? TimeSpan.Zero : installer._options.StartTimeout;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A null status means the node is gone; a failing status read ends the wait as a
                // step failure.
                var states = Step("look at the state of the device", () =>
                    instanceIds.Select(id => (InstanceId: id, Status: installer._devices.GetStatus(id))).ToList());

                // One working instance is enough; the others are not waited for, and no restart is
                // reported.
                if (states.Any(state => state.Status is { } status && status.IsWorking))
                {
                    return false;
                }
                // 14 is CM_PROB_NEED_RESTART.
                if (states.Any(state => state.Status is { } status
                    && status.HasProblem && status.ProblemCode == 14))
                {
                    return true;
                }
                // Gone means Windows removed the device on its own, which is not a
                // state this setup has anywhere to wait on.
                if (states.All(state => state.Status is null))
                {
                    throw Failure("wait for the device to start", $"the device node {instanceIds[0]} is gone");
                }
                // When restartRequired is set the limit is zero, so the first pass that finds
                // nothing working and no code 14 returns true here without polling.
                if (stopwatch.Elapsed >= limit)
                {
                    if (restartRequired)
                    {
                        return true;
                    }
                    // StartTimeout elapsed with no working device and no pending restart.
                    throw Failure("wait for the device to start",
                        DescribeUnstarted(states, limit));
                }
                // The cancellation is delivered by whoever holds the token, so the
                // wait observes it rather than being instructed about it.
                if (cancellationToken.WaitHandle.WaitOne(installer._options.PollInterval))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }

        /// <summary>
        /// What a device that never reached its working state said about itself,
        /// in the terms the failure is reported in rather than as numbers.
        /// </summary>
        private static string DescribeUnstarted(
            IReadOnlyList<(string InstanceId, DeviceNodeStatus? Status)> states, TimeSpan limit)
        {
            // Example: one node with a problem and one missing node give 'X: <description>; Y is
            // gone'.
            var parts = states.Select(state => state.Status is { } status
                ? status.HasProblem
                    ? $"{state.InstanceId}: {DeviceProblems.Describe(status.ProblemCode)}"
                    : $"{state.InstanceId} is present but not started"
                : $"{state.InstanceId} is gone");
            // Example: a 30 s limit reads 'did not start within 30 s (...)'.
            return $"the device did not start within {limit.TotalSeconds:0.###} s ({string.Join("; ", parts)})";
        }

        /// <summary>
        /// Records the package a failed installation may still have left in the
        /// driver store. Errors here are swallowed so that they do not hide the
        /// installation's own failure.
        /// </summary>
        private void RememberPackageAfterFailure(
            string instanceId, IReadOnlyList<string> publishedBefore)
        {
            try
            {
                // The same rule as after a successful bind: a package already bound before the run
                // is not recorded.
                if (installer._devices.GetPublishedInf(instanceId) is { } name
                    && !publishedBefore.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    _added = _added with { DriverStoreInf = name };
                    // notify is called directly rather than through Remember, so a failing write
                    // is swallowed by the catch below instead of replacing the install's own
                    // error.
                    notify(_added);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Nothing to record beyond what was reported as it happened.
            }
        }

        private void Remember(DisplayDriverRecord record)
        {
            // _added takes the new record before notify runs, so it keeps the addition even if the
            // write fails.
            _added = record;
            try
            {
                notify(record);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A record that could not be written is not something this step
                // can continue past quietly: this run is about to go on to change
                // other things, and leaving them without the record the caller
                // persisted would be unrecoverable afterwards.
                throw Failure("record what was added to the machine", ex);
            }
        }

        private T Step<T>(string step, Func<T> action)
        {
            try
            {
                // Cancellation passes through unwrapped; every other exception becomes a Failure
                // that names the step.
                return action();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw Failure(step, ex);
            }
        }

        /// <summary>
        /// The message ends in exactly one full stop, whatever the reason ends in.
        /// </summary>
        private static InvalidOperationException Failure(string step, Exception cause)
            => Failure(step, cause.Message, cause);

        /// <summary>
        /// Example: step 'read the driver certificate' with reason 'Access denied. ' gives '...:
        /// could not read the driver certificate: Access denied.'
        /// </summary>
        private static InvalidOperationException Failure(
            string step, string reason, Exception? cause = null)
            => new(
                $"The virtual display driver was not installed: could not {step}: {reason.TrimEnd().TrimEnd('.')}.",
                cause);
    }

    /// <summary>
    /// Root comes first, so the certificate is added to the root store before the publisher store;
    /// the names fill in the step text and failure messages.
    /// </summary>
    private static readonly (TrustStore Store, string Name)[] Stores =
    [
        (TrustStore.Root, "trusted root authorities"),
        (TrustStore.TrustedPublisher, "trusted publishers")
    ];

    /// <summary>
    /// How Remove sees the recorded node: Gone needs nothing, TheSetups is removed, and
    /// SomebodyElses is left in place along with the certificates.
    /// </summary>
    private enum RecordedNode
    {
        Gone,
        TheSetups,
        SomebodyElses
    }
}
