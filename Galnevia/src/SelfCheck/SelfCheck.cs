using System.Windows.Forms;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Core.Devices.Simulation;
using Galnevia.Client.Devices.Audio;
using Galnevia.Client.Devices.Camera;
using Galnevia.Client.Devices.Printing;
using Galnevia.Client.Redirection;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.SelfCheck
{
    /// <summary>
    /// Catalogues that know devices exist without owning them.
    /// </summary>
    /// <remarks>
    /// <c>Playback</c> can be left empty to model a Windows without speakers.
    /// <see cref="CamerasCannotBeListed"/>, <see cref="PlaybackFailure"/> and <see cref="PrintersPending"/>
    /// model a listing that cannot be made, a listing that throws, and a printer listing still running.
    /// </remarks>
    internal sealed class FakeCatalogues : IDeviceCatalogues
    {
        /// <summary>
        /// Guards _asked so that Asked reads a whole count even when queries arrive on more than
        /// one thread, as the asynchronous printer listing allows.
        /// </summary>
        private readonly object _gate = new();
        private int _asked;

        public IReadOnlyList<AudioEndpoint> Playback { get; init; } = [];
        public IReadOnlyList<AudioEndpoint> Recording { get; init; } = [];
        public IReadOnlyList<CameraEntry> CameraList { get; init; } = [];
        public IReadOnlyList<PrinterEntry> PrinterList { get; init; } = [];

        /// <summary>Cameras cannot be LISTED (distinct from none being there).</summary>
        public string? CamerasCannotBeListed { get; init; }

        /// <summary>Listing playback fails with this.</summary>
        public Exception? PlaybackFailure { get; init; }

        /// <summary>
        /// Set → <see cref="PrintersAsync"/> returns this source's task, so the caller can be seen
        /// to go on before it completes; cancelling the request cancels it.
        /// </summary>
        public TaskCompletionSource<IReadOnlyList<PrinterEntry>>? PrintersPending { get; init; }

        /// <summary>How many queries the catalogues were asked.</summary>
        public int Asked { get { lock (_gate) return _asked; } }

        public IReadOnlyList<AudioEndpoint> Endpoints(AudioEndpointKind kind)
        {
            // Counting comes before any failure check, so a query that throws still adds one to
            // Asked.
            Count();
            // Only playback queries fail; a Recording query still returns its list while
            // PlaybackFailure is set.
            if (kind == AudioEndpointKind.Playback && PlaybackFailure != null) throw PlaybackFailure;

            return kind == AudioEndpointKind.Playback ? Playback : Recording;
        }

        public IReadOnlyList<CameraEntry> Cameras()
        {
            Count();
            // Any non-null message makes listing throw whatever CameraList holds, which keeps
            // "cannot be listed" apart from an empty list.
            if (CamerasCannotBeListed != null) throw new InvalidOperationException(CamerasCannotBeListed);

            return CameraList;
        }

        public Task<IReadOnlyList<PrinterEntry>> PrintersAsync(CancellationToken cancellationToken)
        {
            Count();
            // The property is read once, so the cancellation registration and the returned task
            // always use the same source.
            var pending = PrintersPending;
            if (pending == null) return Task.FromResult(PrinterList);

            // TrySetCanceled ignores a token that fires after the test has already completed the
            // source. If the token is already cancelled, Register runs the callback at once, so
            // the caller gets a cancelled task.
            cancellationToken.Register(() => pending.TrySetCanceled(cancellationToken));
            return pending.Task;
        }

        private void Count()
        {
            lock (_gate) _asked++;
        }
    }

    /// <summary>
    /// An <see cref="IDeviceMaker"/> that builds simulated devices, records every request and
    /// refuses the ones named in <see cref="Failing"/>.
    /// </summary>
    /// <remarks>
    /// <see cref="CameraKnownModes"/> and <see cref="CameraModesRead"/> record the known modes and
    /// the callback the camera request asked with.
    /// </remarks>
    internal sealed class FakeDeviceMaker : IDeviceMaker
    {
        /// <summary>
        /// _requests gets every request, while _made gets a device only after the refusal check
        /// passes, so Requests.Count minus Made.Count is the number refused.
        /// </summary>
        private readonly List<string> _requests = new();
        private readonly List<IClientDevice> _made = new();

        /// <summary>Every request began (in order), including the failing ones.</summary>
        public IReadOnlyList<string> Requests => _requests;

        /// <summary>Everything built and not refused.</summary>
        public IReadOnlyList<IClientDevice> Made => _made;

        /// <summary>A request containing one of these (speaker, microphone, camera, printer) fails.</summary>
        public HashSet<string> Failing { get; } = new();

        /// <summary>The known modes the camera request carried.</summary>
        public IReadOnlyList<NativeCameraMode>? CameraKnownModes { get; private set; }

        /// <summary>The callback the camera request carried.</summary>
        public Action<IReadOnlyList<NativeCameraMode>>? CameraModesRead { get; private set; }

        /// <summary>
        /// Speaker(null) records "speaker default" and builds "Default speakers"; Speaker("ab")
        /// records "speaker ab" and builds "Speakers ab".
        /// </summary>
        public ISpeakerDevice Speaker(string? endpointId) => Make("speaker " + (endpointId ?? "default"),
            new RecordingSpeaker(endpointId == null ? "Default speakers" : "Speakers " + endpointId, false));

        public IMicrophoneDevice Microphone(string? endpointId) => Make("microphone " + (endpointId ?? "default"),
            new ToneMicrophone(endpointId == null ? "Default microphone" : "Microphone " + endpointId, 440d, -10d, false));

        public ICameraDevice Camera(CameraEntry camera, IReadOnlyList<NativeCameraMode> knownModes,
            Action<IReadOnlyList<NativeCameraMode>> modesRead)
        {
            // Both are stored before Make runs, so they are kept even when the camera request is
            // refused.
            CameraKnownModes = knownModes;
            CameraModesRead = modesRead;

            // The request text uses camera.Id while the device takes camera.Name, so Failing must
            // match the id to refuse a camera.
            return Make("camera " + camera.Id, new MarkerCamera(camera.Name, null, false, 193));
        }

        public IPrinterDevice Printer(PrinterEntry printer) => Make("printer " + printer.Name, new FakePrinter(printer.Name));

        private T Make<T>(string request, T device) where T : IClientDevice
        {
            _requests.Add(request);

            // This is an ordinal substring test: Failing {"camera"} refuses every camera, and
            // Failing {"speaker default"} refuses only the default speaker. Speaker("printer1")
            // records "speaker printer1", which Failing {"printer"} also refuses.
            if (Failing.Any(name => request.Contains(name, StringComparison.Ordinal)))
            {
                // The device built for this request is not added to Made and is not returned.
                throw new InvalidOperationException(request + " refused at the device");
            }

            _made.Add(device);

            return device;
        }
    }

    /// <summary>
    /// An <see cref="IPrinterDevice"/> whose push is replaced by a recorded outcome:
    /// <see cref="Break"/> reports the printer failing, the request's cancellation is observed
    /// while held, and <see cref="Hold"/> lets a test see requests running at once.
    /// </summary>
    internal sealed class FakePrinter : IPrinterDevice
    {
        /// <summary>
        /// Holds 0 or 1. It is written with Interlocked and read with Volatile, so IsDisposed sees
        /// a Dispose made on another thread.
        /// </summary>
        private int _disposed;

        public FakePrinter(string name) => DisplayName = name;

        public string DisplayName { get; }

        /// <summary>What this printer claims it can take — the same defaults as the in-process one.</summary>
        public PrinterOfferParameters Capabilities => SavingPrinter.DefaultCapabilities;

        /// <summary>When set, the push ends with this text instead of printing.</summary>
        public string? FailWith { get; set; }

        /// <summary>While set, the push holds until it completes.</summary>
        public TaskCompletionSource? Hold { get; set; }

        public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

        public event Action<string>? Failed;

        public async Task<PrintOutcome> PrintAsync(string documentPath, PrintJobFormat format, PrintJobParameters settings, string title, int copies, CancellationToken cancellationToken)
        {
            // Hold is read once per push, so setting or clearing it after a push has begun does
            // not change that push. Pushes sharing one source are all released when the test
            // completes it.
            var hold = Hold;
            // Cancelling while held ends only this push's wait with cancellation; the source stays
            // incomplete, so other held pushes keep waiting.
            if (hold != null) await hold.Task.WaitAsync(cancellationToken).ConfigureAwait(false);

            // FailWith is read after any hold releases, so a test can choose the outcome while the
            // push is still held.
            var failure = FailWith;
            return failure != null ? PrintOutcome.Failure(failure) : PrintOutcome.Success;
        }

        /// <summary>Surfaces like a spooler rejecting the printer.</summary>
        public void Break(string text) => Failed?.Invoke(text);

        /// <summary>
        /// Only raises the flag, so calling it again has no further effect. Pushes still run after
        /// disposal.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _disposed, 1);
    }

    /// <summary>
    /// A form carrying the device section, with <see cref="CanConnect"/> standing for whether
    /// Connect would be enabled.
    /// </summary>
    internal sealed class DevicesHost : Form
    {
        /// <summary>
        /// The section joins Controls before LoadAsync starts. Its task is not awaited, so the
        /// constructor can return while loading is still running, and a test reads CanConnect to
        /// see how far it has got.
        /// </summary>
        public DevicesHost(DevicesSection part)
        {
            DevicesPart = part;
            Controls.Add(part);
            part.LoadAsync();
        }

        public DevicesSection DevicesPart { get; }

        /// <summary>Connect is enabled exactly here.</summary>
        public bool CanConnect => DevicesPart.IsReady;

        /// <summary>The device choices the section holds.</summary>
        public DeviceChoices Devices => DevicesPart.Choices;

        public DeviceSettings DeviceSettings => DevicesPart.Settings;
    }
}
