/*
 * Gathers what Windows reports about the Galnevia audio driver into one immutable status, then
 * judges that status into a found driver or a refusal. The collection reads the driver's devices,
 * the endpoints, the adapters those endpoints name and the default recording devices, in that
 * order. The endpoint read needs the device list first, because the device instance ids are what
 * the endpoints are recognised against. Every failed read becomes an error string on the status
 * rather than an exception. Find then reads only that status, so the same status always gives the
 * same finding.
 */
using System.Runtime;

namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>
/// What <see cref="MicrophoneDriverStatus.Find"/> decided about the audio driver.
/// Everything the wizard shows it as comes from this, nothing else.
/// </summary>
/// <param name="Problem">The reason the driver cannot be handed over. <see cref="MicrophoneDriverProblem.None"/> and a feed is true.</param>
/// <param name="Reason">Plain words on what this PC looks like.</param>
/// <param name="Feed">The driver's feed endpoint. Set only when <see cref="MicrophoneDriverProblem.None"/>, <see langword="null"/> otherwise.</param>
/// <param name="Microphone">The driver's microphone endpoint. The same rule.</param>
/// <param name="Warnings">
/// What holds yet is not a reason to refuse: the driver's devices could not be listed, or an endpoint looks like one
/// of the driver's but cannot be confirmed. Carried by a found driver and a refusal alike.
/// </param>
public sealed record MicrophoneFinding(
    MicrophoneDriverProblem Problem,
    string Reason,
    AudioEndpointInfo? Feed,
    AudioEndpointInfo? Microphone,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// True when both endpoints are known — the only state in which <see cref="Feed"/> and <see cref="Microphone"/>
    /// are set. Computed rather than stored.
    /// </summary>
    public bool IsFound => Problem == MicrophoneDriverProblem.None;
}

/// <summary>
/// What is on this PC that belongs to the Galnevia audio driver: its devices, the endpoints the audio system reports
/// and how each of them is recognised, the default recording devices, the adapters the endpoints name, and the
/// Windows build. <see cref="Collect()"/> reads it, <see cref="Find"/> judges it.
///
/// A refusal is never a guess: an endpoint counts as the driver's only when it is recognised as one, and an endpoint
/// that only looks like one is left alone and reported as a warning.
/// </summary>
public sealed record MicrophoneDriverStatus(
    int WindowsBuild,
    IReadOnlyList<DriverDeviceInfo> Devices,
    string? DevicesError,
    IReadOnlyList<ClassifiedEndpoint> Endpoints,
    string? EndpointsError,
    IReadOnlyDictionary<AudioRole, string?> Defaults,
    string? DefaultsError,
    MicrophoneFailureKind EndpointsErrorKind = MicrophoneFailureKind.Other,
    IReadOnlyList<AdapterDeviceInfo> Adapters = null!,
    string? AdaptersError = null)
{
    /// <summary>The first Windows build the audio driver installs on.</summary>
    public const int MinimumBuild = 22000;

    /// <summary>
    /// Reads what Windows holds about the driver. Every read that can fail records why instead of rethrowing — the
    /// point of the collection is an answer, and a PC that cannot be asked one question still owes the others.
    ///
    /// <paramref name="windowsBuild"/> defaults to the build Windows reports; it is a parameter only so a test can
    /// name a build it cannot come from.
    /// </summary>
    public static MicrophoneDriverStatus Collect(IMicrophoneAudioSystem system, IDriverDeviceReader devices, int? windowsBuild = null)
    {
        // A null argument is a programming error and throws; failures inside the readers are
        // recorded instead.
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(devices);

        // Stays empty when the listing throws, so later code can count and query it without a null
        // check.
        IReadOnlyList<DriverDeviceInfo> driverDevices = Array.Empty<DriverDeviceInfo>();
        string? devicesError = null;
        try { driverDevices = devices.FindDevices(); }
        catch (Exception ex) { devicesError = $"{ex.GetType().Name}: {ex.Message}"; }

        // When the endpoint read fails this stays empty, so the adapter loop below has nothing to
        // visit.
        IReadOnlyList<ClassifiedEndpoint> endpoints = Array.Empty<ClassifiedEndpoint>();
        string? endpointsError = null;
        // Holds only the category MicrophoneErrors gives the exception; it stays Other when the
        // read succeeds.
        var endpointsErrorKind = MicrophoneFailureKind.Other;
        try
        {
            // The instance ids of the driver's devices, for recognising its endpoints; none when they could not be listed.
            var instances = devicesError is null ? driverDevices.Select(device => device.InstanceId).ToArray() : null;
            // Every endpoint is kept, including those the recognizer does not claim, so Find can
            // count remembered, doubtful and foreign ones from the same list.
            endpoints = [.. system.GetEndpoints().Select(endpoint =>
                new ClassifiedEndpoint(endpoint, GalneviaEndpointRecognizer.Recognize(endpoint, instances)))];
        }
        catch (Exception ex)
        {
            endpointsError = $"{ex.GetType().Name}: {ex.Message}";
            // The message and its category are both kept: the message is shown to the user, and
            // the category travels as EndpointsErrorKind.
            endpointsErrorKind = MicrophoneErrors.Classify(ex);
        }

        // The adapter of every device the endpoints name. A device that cannot be read is left out of the list,
        // and the first failure is recorded.
        var adapters = new List<AdapterDeviceInfo>();
        string? adaptersError = null;
        // Paths without an instance id drop out as nulls, and ids are compared case-insensitively,
        // so a device named by several endpoints is read only once.
        foreach (var instanceId in endpoints
            .Select(c => MicrophoneCableFinder.InstanceIdOf(c.Endpoint.FilterPath))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // A reader that returns null adds nothing and records no error, so a missing
                // adapter is not a failure.
                if (devices.ReadAdapter(instanceId) is { } adapter) { adapters.Add(adapter); }
            }
            catch (Exception ex)
            {
                // `??=` keeps the first failure only; later ones are dropped, and the loop carries
                // on with the remaining devices.
                adaptersError ??= $"{ex.GetType().Name}: {ex.Message}";
            }
        }

        // Every AudioRole gets a key, null when its read failed, so a lookup by role never misses.
        var defaults = new Dictionary<AudioRole, string?>();
        string? defaultsError = null;
        foreach (var role in Enum.GetValues<AudioRole>())
        {
            try { defaults[role] = system.GetDefaultRecordingDevice(role); }
            catch (Exception ex) { defaults[role] = null; defaultsError ??= $"{ex.GetType().Name}: {ex.Message}"; }
        }
        // An explicit build wins; otherwise the build Windows reports for this process is used.
        return new MicrophoneDriverStatus(
            windowsBuild ?? Environment.OSVersion.Version.Build,
            driverDevices, devicesError, endpoints, endpointsError, defaults, defaultsError, endpointsErrorKind,
            adapters, adaptersError);
    }

    /// <summary>The audio system of this machine — the platform's, and the only seam a test does not have.</summary>
    public static MicrophoneDriverStatus Collect()
        => Collect(static () => new WasapiMicrophoneSystem(), new PnpDriverDeviceReader(), null);

    /// <summary>
    /// Reads what the audio system says about the driver. Opening it is the one read that can fail outright — on a
    /// PC whose audio layer is broken — and the answer to that failure is still a status: one every endpoint and
    /// every default device is missing from, so the finding says the audio system could not be read instead of the
    /// machine was not found. It is disposed here, at the only seam that creates it.
    /// </summary>
    public static MicrophoneDriverStatus Collect(
        Func<IMicrophoneAudioSystem> createSystem, IDriverDeviceReader devices, int? windowsBuild = null)
    {
        // Both arguments are checked before the audio system is created, so no system is opened
        // for a call that is about to fail.
        ArgumentNullException.ThrowIfNull(createSystem);
        ArgumentNullException.ThrowIfNull(devices);

        IMicrophoneAudioSystem system;
        try { system = createSystem(); }
        catch (Exception ex) { return Collect(new UnreachableAudioSystem(ex), devices, windowsBuild); }

        // The status built inside holds only data it has copied out, so disposing the system after
        // the inner Collect returns leaves it intact.
        using (system)
        {
            return Collect(system, devices, windowsBuild);
        }
    }

    /// <summary>
    /// The finding: which of this PC's endpoints are the driver's, or the precise reason there is no driver to hand
    /// to this profile. <see cref="MicrophoneDriverProblem.None"/> and a feed is true, and both endpoints are set.
    /// Everything not provable — a foreign endpoint that looks like one of ours — is recorded
    /// in <see cref="MicrophoneFinding.Warnings"/>, for a found driver and a refusal alike.
    /// </summary>
    public MicrophoneFinding Find()
    {
        // This list is handed to each refusal, so warnings added before a refusal still reach the
        // caller.
        var warnings = new List<string>();
        // Checked before anything else: on an old build the finding refuses with no warnings,
        // whatever the devices and endpoints say.
        if (WindowsBuild < MinimumBuild)
        {
            return Refused(MicrophoneDriverProblem.WindowsTooOld,
                $"Windows build {WindowsBuild} is older than {MinimumBuild}, the first one the audio driver installs on", warnings);
        }

        // Whether the driver's package is installed at all. An answer, not a failure when it cannot be given: the
        // endpoints say as much as the package does, and a PC whose devices cannot be listed still owes a verdict.
        if (DevicesError is not null)
        {
            // The missing device list is only a warning; without it the installed and running
            // checks are skipped and the endpoints decide alone.
            warnings.Add("the devices of the audio driver could not be listed (" + DevicesError
                + "); the endpoints are judged without them");
        }
        else
        {
            if (Devices.Count == 0)
            {
                // Counts every endpoint not judged NotOurs, doubtful ones included, as traces of
                // an earlier install.
                var remembered = Endpoints.Count(e => e.Recognition.Verdict != RecognitionVerdict.NotOurs);
                return Refused(MicrophoneDriverProblem.NotInstalled,
                    "the Galnevia audio driver is not installed (no device with the hardware id ROOT\\GalneviaAudio)"
                    + (remembered > 0 ? $"; Windows remembers {remembered} endpoint(s) of one that was" : string.Empty), warnings);
            }
            // One running device is enough; the refusal below names only the first device in the
            // list.
            if (!Devices.Any(device => device.IsRunning))
            {
                var device = Devices[0];
                // A nonzero ProblemCode is shown as a number; zero falls back to saying the device
                // is not started.
                return Refused(MicrophoneDriverProblem.NotRunning,
                    $"the Galnevia audio driver is installed, but Windows has not started its device {device.InstanceId} "
                    + $"({(device.ProblemCode != 0 ? $"problem code {device.ProblemCode}" : "it is not started")})", warnings);
            }
        }

        // Comes after the device checks, so on a PC with no driver installed, NotInstalled wins
        // over an unreadable audio system.
        if (EndpointsError is not null)
        {
            return Refused(MicrophoneDriverProblem.AudioSystemUnreadable,
                "the audio endpoints of this PC cannot be read: " + EndpointsError, warnings);
        }

        // A disabled endpoint still counts as present; Unplugged and NotPresent ones are counted
        // later only as remembered.
        var present = Endpoints.Where(e => e.Recognition.IsOurs && e.Endpoint.State is AudioEndpointState.Active or AudioEndpointState.Disabled).ToArray();
        var feeds = present.Where(e => e.Recognition.Kind == GalneviaEndpointKind.Feed).ToArray();
        var microphones = present.Where(e => e.Recognition.Kind == GalneviaEndpointKind.Microphone).ToArray();
        // Doubtful endpoints are taken from every state, not only present ones, and never enter
        // the feed or microphone lists.
        var doubtful = Endpoints.Where(e => e.Recognition.Verdict == RecognitionVerdict.Doubtful).ToArray();
        foreach (var endpoint in doubtful)
        {
            warnings.Add("the endpoint '" + endpoint.Endpoint.Name + "' looks like one of the audio driver's but is left alone: "
                + endpoint.Recognition.Detail);
        }

        // Ambiguity is checked before absence: with two feeds and no microphone the answer is
        // EndpointsAmbiguous, "2 feed(s) and 0 microphone(s)".
        if (feeds.Length > 1 || microphones.Length > 1)
        {
            return Refused(MicrophoneDriverProblem.EndpointsAmbiguous,
                $"{feeds.Length} feed(s) and {microphones.Length} microphone(s) claim to be the audio driver's, and nothing is guessed", warnings);
        }
        if (feeds.Length == 0 || microphones.Length == 0)
        {
            // With one feed and no microphone this picks "the microphone"; with neither it names
            // both.
            var missing = feeds.Length == 0 && microphones.Length == 0 ? "the feed and the microphone" : feeds.Length == 0 ? "the feed" : "the microphone";
            // Only recognised endpoints in the Unplugged or NotPresent state count, which is
            // exactly what the present filter left out.
            var remembered = Endpoints.Count(e => e.Recognition.IsOurs && e.Endpoint.State is AudioEndpointState.Unplugged or AudioEndpointState.NotPresent);
            return Refused(MicrophoneDriverProblem.EndpointsMissing,
                $"the audio driver runs, but {missing} cannot be recognised with certainty among the endpoints of this PC"
                + (remembered > 0 ? $" ({remembered} endpoint(s) of the driver are only remembered, not present)" : string.Empty)
                + (doubtful.Length > 0 ? $"; {doubtful.Length} endpoint(s) look like its and cannot be confirmed" : string.Empty), warnings);
        }

        // Both arrays hold exactly one element here, since the two checks above refused every
        // other count.
        var feed = feeds[0].Endpoint;
        var microphone = microphones[0].Endpoint;

        // Reason stays empty on success; the warnings may still carry the device-list notice and
        // the doubtful endpoints.
        return new MicrophoneFinding(MicrophoneDriverProblem.None, string.Empty, feed, microphone, warnings);
    }

    /// <summary>
    /// The virtual cable the driver is paired with — <see cref="MicrophoneCableFinder.Find"/>.
    /// </summary>
    /// <param name="preference">The rule the wizard picks its default under (<see cref="MicrophoneCablePreference"/>).</param>
    public MicrophoneCableFinding FindCable(MicrophoneCablePreference preference)
        => MicrophoneCableFinder.Find(this, preference);

    /// <summary>
    /// Both endpoints are always null on a refusal, which keeps IsFound and the endpoints in
    /// agreement.
    /// </summary>
    private static MicrophoneFinding Refused(MicrophoneDriverProblem problem, string reason, List<string> warnings)
        => new(problem, reason, null, null, warnings);

    /// <summary>The audio system could not be read at all; every operation on it says so instead of looking empty.</summary>
    /// <remarks>
    /// Every operation throws the exception that ended the attempt to open the audio system; its type and message
    /// end up in <see cref="MicrophoneDriverStatus.EndpointsError"/>, spelled by the caller that catches it.
    /// </remarks>
    private sealed class UnreachableAudioSystem(Exception reason) : IMicrophoneAudioSystem
    {
        /// <summary>
        /// Subscribing and unsubscribing do nothing, and the event is never raised.
        /// </summary>
        public event Action? Changed { add { } remove { } }

        /// <summary>
        /// Collect calls only this and GetDefaultRecordingDevice; each throw lands in the matching
        /// catch there.
        /// </summary>
        public IReadOnlyList<AudioEndpointInfo> GetEndpoints() => throw Unreachable();
        public AudioEndpointState? GetState(string endpointId) => throw Unreachable();
        public string? GetDefaultRecordingDevice(AudioRole role) => throw Unreachable();
        public string? GetDefaultPlaybackDevice(AudioRole role) => throw Unreachable();
        public IReadOnlyList<EndpointSession> GetSessions(string endpointId) => throw Unreachable();
        public void SetEnabled(string endpointId, bool enabled) => throw Unreachable();
        public void SetDefaultRecordingDevice(string endpointId, AudioRole role) => throw Unreachable();
        public void SetDefaultPlaybackDevice(string endpointId, AudioRole role) => throw Unreachable();
        public AudioEndpointFormat GetFormat(string endpointId) => throw Unreachable();
        public void CopyFormat(string fromEndpointId, string toEndpointId) => throw Unreachable();
        public IFeedClient OpenFeed(string endpointId, FeedClientOptions options) => throw Unreachable();
        /// <summary>
        /// Empty, since nothing was opened; the factory path returns before its using block, so
        /// this is not called there.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// Returns the stored exception itself, so every throw above hands out that one exception
        /// object.
        /// </summary>
        private Exception Unreachable() => reason;
    }
}
