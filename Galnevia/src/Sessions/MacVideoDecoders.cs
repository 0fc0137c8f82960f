/*
 * Builds the macOS decoder factory. The device source is chosen once from the configured choice,
 * and each call of the returned function wraps a fresh FallbackH264Decoder over that same source
 * and log in RecordingVideoDecoder.
 */
using System;
using Galnevia.Client.Core.Video;
using Galnevia.Media;

namespace Galnevia.Client.Sessions;

/// <summary>What the macOS clients decode video with, behind the Metal-first seam.</summary>
internal static class MacVideoDecoders
{
    /// <param name="source">
    /// The device source the decoders ask; null uses the shared Metal device.
    /// </param>
    public static Func<IVideoDecoder> Factory(string choice, Action<string> log, IVideoDeviceSource? source = null)
    {
        var devices = DevicesFor(choice, source);
        return () => RecordingVideoDecoder.Wrap(new FallbackH264Decoder(devices, log));
    }

    /// <remarks>
    /// What the decoder is handed for each configured choice. Software never reaches a device
    /// decoder at all; any other choice gets the given source, or the shared Metal device when
    /// none is given.
    /// </remarks>
    internal static IVideoDeviceSource DevicesFor(string choice, IVideoDeviceSource? source)
        => VideoDecoderChoice.Normalize(choice) is "software"
            ? SwitchedOff.Instance
            : source ?? Galnevia.Media.Apple.MetalVideoDevice.Shared;

    /// <summary>
    /// A source that never hands out a device, used when decoding is switched to software.
    /// </summary>
    private sealed class SwitchedOff : IVideoDeviceSource
    {
        public static readonly SwitchedOff Instance = new();

        /// <summary>
        /// Always returns false, with a reason naming the setting, so a caller asking for a device
        /// never gets one.
        /// </summary>
        public bool TryGetDevice(out VideoDevice device, out string reason)
        {
            device = default;
            reason = "switched off by videoDecoder in client.json";
            return false;
        }

        /// <summary>
        /// With no device ever handed out, nothing can be lost.
        /// </summary>
        public bool IsLost(VideoDevice device) => false;
    }
}
