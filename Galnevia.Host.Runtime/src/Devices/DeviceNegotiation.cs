/*
 * Chooses the answer for each kind of device offer. Each Try method first clears its outputs. It
 * then returns false with a reason when the offer lacks what the host needs, or true with a filled
 * answer. Audio is always answered as Opus, with values from the host's profile. The camera gets
 * H.264 at the largest offered size within the option caps, with a derived bitrate. The printer
 * gets PDF.
 */
using Galnevia.Audio;
using Galnevia.Protocol.Session;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// Picks the answer for an offer, given what the host can do and what the options allow.
/// </summary>
internal static class DeviceNegotiation
{
    public static bool TrySelectAudio(
        AudioOfferParameters offer,
        AudioStreamProfile profile,
        out AudioAnswerParameters answer,
        [NotNullWhen(false)] out string? reason)
    {
        answer = default;
        reason = null;

        // Only Opus is ever answered, whatever else the codec mask holds.
        if (!CodecMasks.Contains(offer.Codecs, AudioCodec.Opus))
        {
            reason = "the offer does not include Opus";
            return false;
        }

        // Apart from the codec check, nothing in the answer comes from the offer: rate, channels,
        // frame length and bitrate are all the profile's own.
        answer = new AudioAnswerParameters(
            AudioCodec.Opus,
            (uint)profile.Format.SampleRate,
            (byte)profile.Format.Channels,
            (uint)profile.FrameMicros,
            (uint)profile.BitrateBps);
        return true;
    }

    public static bool TrySelectCamera(
        CameraOfferParameters offer,
        DeviceRedirectorOptions options,
        out CameraAnswerParameters answer,
        [NotNullWhen(false)] out string? reason)
    {
        answer = default;
        reason = null;

        if (!CodecMasks.Contains(offer.Codecs, VideoCodec.H264))
        {
            reason = "the offer does not include H.264";
            return false;
        }

        // Among the sizes the offer names, the largest one the options allow. Where the offer
        // names the same area at two rates the faster is taken.
        CameraMode? chosen = null;
        foreach (var offered in offer.Modes)
        {
            // A mode over either cap is skipped whole, not scaled down.
            if (offered.Width > options.MaxCameraWidth || offered.Height > options.MaxCameraHeight)
                continue;

            // The rate is capped rather than the mode rejected. For example, 60 fps under a cap of
            // 30 becomes 30. Modes are compared after capping, so the same size at 60 and at 30
            // ties, and the earlier one is kept.
            var candidate = offered with { Fps = (byte)Math.Min(offered.Fps, options.MaxCameraFps) };
            if (chosen is { } held && !IsBetter(candidate, held))
                continue;
            chosen = candidate;
        }

        // Reached both when every mode exceeds the caps and when the offer lists no modes.
        if (chosen is not { } mode)
        {
            reason = $"no picture size of the offer is within {options.MaxCameraWidth}x{options.MaxCameraHeight}";
            return false;
        }

        // A tenth of a bit per pixel and frame, in kbps, kept between 200 (or the cap, if lower)
        // and the cap the options allow.
        var outputBitrate = (uint)Math.Clamp(mode.Width * (long)mode.Height * mode.Fps / 10000, Math.Min(200, options.MaxCameraBitrateKbps), options.MaxCameraBitrateKbps);

        answer = new CameraAnswerParameters(
            VideoCodec.H264,
            mode.Width,
            mode.Height,
            mode.Fps,
            outputBitrate,
            (ushort)options.CameraKeyframeIntervalMs);
        return true;
    }

    /// <summary>
    /// Accepts the printer only when it can take PDF.
    /// </summary>
    public static bool TrySelectPrinter(
        PrinterOfferParameters offer,
        out PrinterAnswerParameters answer,
        [NotNullWhen(false)] out string? reason)
    {
        answer = default;
        reason = null;

        if (!offer.Formats.Contains(PrintJobFormat.Pdf))
        {
            reason = "the printer does not take PDF";
            return false;
        }

        answer = new PrinterAnswerParameters(PrintJobFormat.Pdf);
        return true;
    }

    /// <summary>
    /// Areas are compared, so 640x480 and 480x640 count as equal. On equal area the higher rate
    /// wins, and a full tie returns false, so the first such mode stays chosen.
    /// </summary>
    private static bool IsBetter(CameraMode candidate, CameraMode current)
    {
        long
            candidateArea = (long)candidate.Width * candidate.Height,
            currentArea = (long)current.Width * current.Height;
        return candidateArea > currentArea || candidateArea == currentArea && candidate.Fps > current.Fps;
    }
}
