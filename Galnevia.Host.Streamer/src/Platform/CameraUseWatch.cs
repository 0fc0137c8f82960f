/*
 * Bundles the three calls a camera-use watch needs: whether a watch can run, how to start one, and
 * how to turn reported process ids into program names. The default starts the general watch.
 * ForDirectShow claims to be always available and starts the DirectShow watch instead. Each
 * attempt returns its watch, which may be null, with the HRESULT and detail.
 */
using Galnevia.Host.Platform.Camera;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// One attempt to start a watch on the use of the camera, with the result code and detail of the attempt.
/// </summary>
internal readonly record struct CameraUseWatchStart(
    Galnevia.Host.Platform.Camera.VirtualCameraUseWatch? Watch,
    int HResult,
    string? Detail);

/// <summary>
/// Whether a watch on the use of the camera is available, how it is started, and what to call the programs
/// it names.
/// </summary>
internal sealed class CameraUseEnvironment
{
    public static CameraUseEnvironment ForDirectShow() => new()
    {
        IsAvailable = static () => true,
        Start = static log =>
        {
            // The same log delegate goes to the watch and to its DirectShow listener, so their
            // lines end up in one place.
            return new CameraUseWatchStart(Galnevia.Host.Platform.Camera.VirtualCameraUseWatch.TryStartDirectShow(
                new Galnevia.Host.Platform.Camera.VirtualCameraUseWatchOptions { Log = log },
                new Galnevia.Host.Platform.Camera.DirectShowUseListenerOptions { Log = log },
                out var hresult,
                out var detail), hresult, detail);
        },
    };

    public Func<bool> IsAvailable { get; init; } = Galnevia.Host.Platform.Camera.VirtualCameraUseWatch.IsAvailable;

    public Func<Action<string>?, CameraUseWatchStart> Start { get; init; } = static log =>
    {
        var watch = Galnevia.Host.Platform.Camera.VirtualCameraUseWatch.TryStart(
            new Galnevia.Host.Platform.Camera.VirtualCameraUseWatchOptions { Log = log },
            out var hresult,
            out var detail);
        return new CameraUseWatchStart(watch, hresult, detail);
    };

    /// <summary>
    /// Each environment gets its own ProgramNamer, whose catalog is created only on first use.
    /// </summary>
    public Func<IReadOnlyList<uint>, string> Describe { get; init; } = new ProgramNamer().Describe;
}
