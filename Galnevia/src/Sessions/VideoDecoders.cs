/*
 * Builds a factory that makes a new decoder on every call: a fallback H.264 decoder over one
 * device source, wrapped for recording. The device source is picked once, when the factory is
 * made.
 */
using Galnevia.Media;
using Microsoft.Extensions.Logging;

namespace Galnevia.Client.Sessions;

/// <summary>
/// The decoder a session works with, chosen by <c>videoDecoder</c> in <c>client.json</c>: <c>software</c>
/// keeps the graphics card out, so every picture goes through the fallback decoder's library; any other
/// choice uses the given device source or the shared graphics device. Every decoder is wrapped so that
/// a recording can keep its access units.
/// </summary>
internal static class VideoDecoders
{
    public static Func<IVideoDecoder> Factory(string choice, ILogger? log,
        IVideoDeviceSource? source = null)
    {
        // The choice is normalized before it is compared, so any spelling that normalizes to
        // software gets the source that always refuses. Otherwise a source that was passed in wins
        // over the shared graphics device.
        var devices = VideoDecoderChoice.Normalize(choice) == "software"
            ? (IVideoDeviceSource)new SwitchedOff()
            : source ?? Rendering.GraphicsDevice.Shared;
        Action<string>? say = log is null ? null : text => log.LogInformation("{Text}", text);
        return () => Client.Core.Video.RecordingVideoDecoder.Wrap(new FallbackH264Decoder(devices, say));
    }

    /// <summary>
    /// A device source that never gives a device, so the card is not asked for.
    /// </summary>
    private sealed class SwitchedOff : IVideoDeviceSource
    {
        public bool TryGetDevice(out VideoDevice device, out string reason)
        {
            device = default;
            reason = "switched off by videoDecoder in client.json";
            return false;
        }

        public bool IsLost(VideoDevice device) => false;
    }
}
