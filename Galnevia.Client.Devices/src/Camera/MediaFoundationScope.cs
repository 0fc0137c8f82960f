/*
 * Pairs MFStartup with MFShutdown around each query; the struct holds no state, so its lifetime is
 * set by the using that encloses it.
 */
using Vortice.MediaFoundation;

namespace Galnevia.Client.Devices.Camera;

/// <summary>
/// Media Foundation, started when entered and shut down when disposed.
/// </summary>
internal readonly struct MediaFoundationScope : IDisposable
{
    /// <summary>
    /// Starts Media Foundation for this thread.
    /// </summary>
    public static MediaFoundationScope Enter()
    {
        // Throws before any scope is returned, so no shutdown is owed.
        MediaFactory.MFStartup(true).CheckError();
        return default;
    }

    /// <summary>
    /// Only reached once every source and reader has been released, as
    /// <c>MFShutdown</c> refuses to run while objects remain alive.
    /// </summary>
    public void Dispose() => MediaFactory.MFShutdown();
}
