/*
 * Describes what the host needs for each redirected device and the objects that carry those
 * devices. A speaker request carries the format and the sink that audio goes to. A camera backend
 * turns a CameraRequest into an ICameraDevice, which is then fed pictures and paused or idled
 * while it stays open. Devices that do not override the use members report CameraUse.None and
 * never raise UseChanged. A spooled print job owns one file and runs its release action at most
 * once, even when it is disposed from several threads.
 */
using Galnevia.Audio;
using Galnevia.Media;
using Galnevia.Protocol.Session;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>What the viewer asked for, as far as the backend needs to know.</summary>
public readonly record struct SpeakerRequest(string DisplayName, PcmFormat Format, IPcmSink Sink);

/// <summary>Which picture the viewer negotiated for its camera.</summary>
public readonly record struct CameraRequest(
    string DisplayName,
    int Width,
    int Height,
    int Fps,
    /// <summary>
    /// True when the backend may wait until a picture is asked for before taking the camera.
    /// False when frames must come from the moment it opens.
    /// </summary>
    bool OnDemand = false);

/// <summary>Whether the host's camera is taken, and by whom, for the status line.</summary>
public readonly record struct CameraUse(bool InUse, string By)
{
    /// <summary>
    /// Built anew on each read: not in use, with an empty By. This is what any device reports
    /// unless it tracks use itself.
    /// </summary>
    public static CameraUse None => new(false, string.Empty);
}

/// <summary>
/// The host's camera as the runtime sees it: opening it for a request and handing back the
/// <see cref="ICameraDevice"/> that can later be redirected and closed.
/// </summary>
public interface ICameraBackend
{
    /// <summary>
    /// When OnDemand is true, the backend may return before it has taken the camera, so the device
    /// can later show idle until pictures are asked for.
    /// </summary>
    ValueTask<ICameraDevice> OpenAsync(CameraRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Whether this backend reports the camera's use itself, as an instance does through its
    /// <see cref="ICameraDevice.UseChanged"/>.
    /// </summary>
    bool TellsUse => false;
}

/// <summary>A camera opened for the viewer.</summary>
public interface ICameraDevice : IRedirectedDevice
{
    /// <summary>Shows one picture from the camera.</summary>
    void Present(VideoFrame frame);

    /// <summary>Shows that the camera is producing nothing while the device stays open.</summary>
    void ShowPaused();

    /// <summary>
    /// Whether its camera is being used, and by whom. It changes while the device runs, which
    /// <see cref="UseChanged"/> reports.
    /// </summary>
    CameraUse Use => CameraUse.None;

    /// <summary>
    /// The default accessors drop handlers, so a device that keeps these defaults never raises the
    /// event and its Use stays at None.
    /// </summary>
    event Action<CameraUse>? UseChanged { add { } remove { } }

    /// <summary>Nothing will be taken until the viewer asks: shows that rather than "no image".</summary>
    void ShowIdle() { }

    /// <summary>The viewer has asked for pictures, so they are about to arrive.</summary>
    void ExpectPictures() { }
}

/// <summary>What the viewer asked to send, as far as the backend needs to know.</summary>
public readonly record struct PrinterRequest(string DisplayName, PrinterOfferParameters Offer);

/// <summary>One document, spooled to a file, with an optional action run once when it is released.</summary>
public sealed class SpooledPrintJob : IDisposable
{
    /// <summary>
    /// Null once the job is released, and also from the start when no action was given, which is
    /// why IsReleased is true for such a job.
    /// </summary>
    private Action? _release;

    /// <summary>
    /// Only the path is checked, and a null or empty one throws. A null title becomes empty, and
    /// copies and settings are kept exactly as given.
    /// </summary>
    public SpooledPrintJob(
        string spoolFilePath,
        string title,
        int copies,
        PrintJobParameters settings,
        Action? release = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(spoolFilePath);
        SpoolFilePath = spoolFilePath;
        Title = title ?? string.Empty;
        Copies = copies;
        Settings = settings;
        _release = release;
    }

    /// <summary>Where the document lies.</summary>
    public string SpoolFilePath { get; }

    /// <summary>The document's title, for telling one document from another.</summary>
    public string Title { get; }

    /// <summary>How many copies were sent for the document.</summary>
    public int Copies { get; }

    /// <summary>The paper and the colour the document was sent for, as far as the receiver read them.</summary>
    public PrintJobParameters Settings { get; }

    /// <summary>Whether the job has been released, or never had anything to release.</summary>
    public bool IsReleased => Volatile.Read(ref _release) is null;

    /// <summary>
    /// Exchange takes the action and leaves null in one atomic step, so repeated or concurrent
    /// Dispose calls invoke it at most once. The field is cleared before the call, so an action
    /// that throws is not run again.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}
