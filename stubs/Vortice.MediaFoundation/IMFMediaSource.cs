/*
 * Stand-in for the Vortice.MediaFoundation package: IMFMediaSource, a capture device as a source
 * of streams. This stand-in has no camera, so a source has no streams; what it keeps is its
 * lifetime, which Stop and Shutdown follow as Windows documents them.
 */
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// A device that produces media.
/// </summary>
public class IMFMediaSource : ComObject
{
    private volatile bool _shutDown;

    internal IMFMediaSource()
    {
    }

    /// <summary>Whether <see cref="Shutdown"/> has run.</summary>
    internal bool IsShutDown => _shutDown;

    /// <summary>
    /// Stops the source; a source that is not running stays stopped.
    /// </summary>
    /// <exception cref="SharpGenException"><c>MF_E_SHUTDOWN</c>: the source was shut down.</exception>
    public void Stop()
    {
        if (_shutDown)
            throw MediaFoundationResults.Failure(MediaFoundationResults.Shutdown, "The media source was shut down.");
    }

    /// <summary>
    /// Shuts the source down, after which every call on it fails.
    /// </summary>
    /// <exception cref="SharpGenException"><c>MF_E_SHUTDOWN</c>: the source was shut down already.</exception>
    public void Shutdown()
    {
        Stop();
        _shutDown = true;
    }

    /// <inheritdoc cref="IMFAttributes.QueryInterfaceOrNull{T}"/>
    public override T QueryInterfaceOrNull<T>() => (this as T)!;
}
