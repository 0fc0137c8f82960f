/*
 * Decodes H.264 access units with a card decoder when a device and decoder are available, and with
 * one software decoder otherwise. The constructor picks a start, and each Decode checks again that
 * the device is present and unchanged. A card decoder that throws, reports itself unsupported, or
 * gives no picture for too many keyframes is replaced by a new one when the device is lost and a
 * replacement exists. In every other case it is dropped for software. Once a move to software
 * happens, decoding never goes back to the card. Counts from retired decoders are carried forward,
 * and Publish updates the description and log after every change.
 */
namespace Galnevia.Media;

/// <summary>
/// Decodes the video channel on the graphics card when it can, and in software when it cannot, so there is never a
/// session with no decoder at all.
/// </summary>
public sealed class FallbackH264Decoder : IVideoDecoder
{
    /// <summary>How many keyframes in a row the card may take without giving a picture before decoding moves to
    /// software.</summary>
    public const int KeyframesWithoutPicture = 3;

    private readonly IVideoDeviceSource? _source;
    private readonly Action<string>? _log;
    private readonly Func<VideoDevice, IVideoDecoder> _hardwareFactory;
    private readonly Func<IVideoDecoder> _softwareFactory;

    /// <summary>
    /// _hardware is only ever set when _source is not null, which is what the null-forgiving uses
    /// of _source rely on.
    /// </summary>
    private IVideoDecoder? _hardware;
    private IVideoDecoder? _software;
    /// <summary>
    /// Holds the device the current card decoder was opened on; its Generation is compared on every
    /// decode to notice a replaced device.
    /// </summary>
    private VideoDevice _device;
    private string? _reason;
    private int _keyframesWithoutPicture;
    private int _incompleteKeyframes;

    /// <summary>Keyframes VideoToolbox reports as incomplete that are excused before they count toward
    /// <see cref="KeyframesWithoutPicture"/>.</summary>
    internal const int IncompleteKeyframesExcused = 2;

    /// <summary>
    /// Counts from decoders that were disposed, added to the active decoder's counts so the totals
    /// never drop when decoders change.
    /// </summary>
    private long _retiredDecoded;
    private long _retiredFailed;
    /// <summary>
    /// Set only by Publish and read by IsHardware without a lock.
    /// </summary>
    private volatile bool _isHardware;
    private bool _disposed;

    public FallbackH264Decoder(IVideoDeviceSource? source, Action<string>? log = null)
        : this(source, log, OpenOnTheCard, () => new FfmpegH264Decoder(null, 0, 0)) { }

    private static IVideoDecoder OpenOnTheCard(VideoDevice device)
    {
        if (OperatingSystem.IsWindows()) return new D3D11H264Decoder(device.Pointer, device.AdapterName);
        if (OperatingSystem.IsMacOS()) return new VideoToolboxH264Decoder(device.Pointer, device.AdapterName);
        throw new VideoCodecException("there is no decoder on the graphics card for this system");
    }

    /// <summary>Takes the decoder factories, so the card and software decoders can be stood in for.</summary>
    internal FallbackH264Decoder(
        IVideoDeviceSource? source,
        Action<string>? log,
        Func<VideoDevice, IVideoDecoder> hardwareFactory,
        Func<IVideoDecoder> softwareFactory)
    {
        _source = source;
        _log = log;
        _hardwareFactory = hardwareFactory;
        _softwareFactory = softwareFactory;

        // This message is kept only when no source was given; a source that has no device provides
        // its own reason, which may be null.
        string? missing = "there is no graphics device to decode on";
        VideoDevice device = default;
        string? reason = null;
        if (source is not null && source.TryGetDevice(out device, out reason))
        {
            try
            {
                _hardware = hardwareFactory(device);
                _device = device;
                Publish();
            }
            catch (Exception error) when (error is VideoCodecException or DllNotFoundException)
            {
                missing = "the graphics card could not open a decoder: " + error.Message;
            }
        }
        else if (source is not null)
        {
            missing = reason;
        }

        // Whatever went wrong, the object leaves the constructor with a decoder, here the software
        // one.
        if (_hardware is null) SwitchToSoftware(missing);
    }

    /// <inheritdoc />
    public long FailedAccessUnits => _retiredFailed + ((_hardware ?? _software)?.FailedAccessUnits ?? 0);

    /// <inheritdoc />
    public long FramesDecoded => _retiredDecoded + ((_hardware ?? _software)?.FramesDecoded ?? 0);

    /// <summary>
    /// Written only by Publish, as a whole string, so Description never shows a partly built value.
    /// </summary>
    private volatile string _description = "h264 in software";

    /// <inheritdoc />
    public string Description => _description;

    /// <summary>True while the card is doing the decoding.</summary>
    public bool IsHardware => _isHardware;

    /// <inheritdoc />
    public VideoFrame? Decode(ReadOnlySpan<byte> accessUnit, long captureTimestampMicros)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Empty input returns no picture and touches neither decoder nor the keyframe counters.
        if (accessUnit.IsEmpty) return null;

        if (_hardware is null) return _software!.Decode(accessUnit, captureTimestampMicros);
        return DecodeOnTheCard(accessUnit, captureTimestampMicros);
    }

    /// <inheritdoc />
    public void Reset()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        (_hardware ?? _software)?.Reset();
    }

    public void Dispose()
    {
        // Repeated calls do nothing; nulling the fields makes later Decode or Reset calls throw
        // through the disposed check.
        if (_disposed) return;
        _disposed = true;
        _hardware?.Dispose();
        _software?.Dispose();
        _hardware = null;
        _software = null;
    }

    private VideoFrame? DecodeOnTheCard(ReadOnlySpan<byte> accessUnit, long captureTimestampMicros)
    {
        // The device is checked before every access unit, so a device lost between calls is
        // noticed before the card is asked again.
        if (!_source!.TryGetDevice(out VideoDevice device, out string? reason))
            return SwitchToSoftware(reason, accessUnit, captureTimestampMicros);

        // A device with a new generation means the old decoder's device is gone. Reopen returns no
        // picture for this unit and does not pass it to the new decoder.
        if (device.Generation != _device.Generation)
            return Reopen(device, "the graphics device was replaced", accessUnit, captureTimestampMicros);

        VideoFrame? frame;
        try
        {
            frame = _hardware!.Decode(accessUnit, captureTimestampMicros);
        }
        catch (Exception error) when (error is VideoCodecException or InvalidOperationException)
        {
            return Trouble(error.Message, accessUnit, captureTimestampMicros);
        }

        if (frame is not null)
        {
            // Any picture clears both counters, so only keyframes without a picture in an unbroken
            // run can trigger a switch.
            _keyframesWithoutPicture = 0;
            _incompleteKeyframes = 0;
            return frame;
        }

        // A card that already knows it cannot read this stream says so, and that is taken at its word.
        IHardwareH264Decoder? reporting = _hardware as IHardwareH264Decoder;
        if (reporting is not null && reporting.Unsupported)
            return Trouble(
                reporting.LastError ?? "the graphics card does not decode this stream",
                accessUnit,
                captureTimestampMicros);

        // Only keyframes that gave no picture count against the card.
        if (!H264AnnexB.Inspect(accessUnit).IsIdr) return null;

        // With two excused, a run of incomplete keyframes starts counting at the third, so five in
        // a row reach the limit of three.
        if (_hardware is VideoToolboxH264Decoder toolbox && toolbox.LastKeyframeIncomplete)
        {
            _incompleteKeyframes++;
            if (_incompleteKeyframes <= IncompleteKeyframesExcused) return null;
        }

        _keyframesWithoutPicture++;
        // Ordinary keyframes count at once: the third one without a picture reaches Trouble.
        if (_keyframesWithoutPicture < KeyframesWithoutPicture) return null;

        return Trouble(
            $"the graphics card gave no picture for {KeyframesWithoutPicture} keyframes in a row",
            accessUnit,
            captureTimestampMicros,
            reporting?.LastError);
    }

    /// <summary>Moves to a replacement device when the current one is lost, and to software otherwise.</summary>
    private VideoFrame? Trouble(string what, ReadOnlySpan<byte> accessUnit, long captureTimestampMicros, string? detail = null)
    {
        string message = detail is null ? what : what + " (" + detail + ")";
        // The device is asked whether it was lost before giving up on the card, because a lost
        // device can be reopened rather than abandoned.
        if (_source!.IsLost(_device))
        {
            if (!_source.TryGetDevice(out VideoDevice device, out _))
                return SwitchToSoftware(
                    "the graphics device is lost and there is none to replace it: " + message,
                    accessUnit,
                    captureTimestampMicros);

            return Reopen(device, "the graphics device is lost: " + message, accessUnit, captureTimestampMicros);
        }

        return SwitchToSoftware(message, accessUnit, captureTimestampMicros);
    }

    /// <summary>Replaces the card's decoder with one on the device that now stands in for it, or moves to software
    /// when that device cannot open one.</summary>
    private VideoFrame? Reopen(VideoDevice device, string why, ReadOnlySpan<byte> accessUnit, long captureTimestampMicros)
    {
        // The old decoder is retired and the field cleared before the factory runs, so a throwing
        // factory leaves nothing for SwitchToSoftware to retire twice.
        Retire(_hardware!);
        _hardware = null;
        try
        {
            _hardware = _hardwareFactory(device);
        }
        catch (Exception error) when (error is VideoCodecException or DllNotFoundException)
        {
            return SwitchToSoftware(why + "; the new device could not open a decoder: " + error.Message, accessUnit, captureTimestampMicros);
        }

        // The counters restart for the new decoder, which has not yet had a keyframe to fail on.
        _device = device;
        _keyframesWithoutPicture = 0;
        _incompleteKeyframes = 0;
        Publish(why + "; decoding again on the new one");
        return null;
    }

    private VideoFrame? SwitchToSoftware(string? reason, ReadOnlySpan<byte> accessUnit, long captureTimestampMicros)
    {
        // The card decoder's counts are kept before it is disposed, and it is never reopened after
        // this point.
        if (_hardware is not null)
        {
            Retire(_hardware);
            _hardware = null;
        }

        SwitchToSoftware(reason);

        // Software can only start on a keyframe; a delta frame refers to pictures it never saw.
        return H264AnnexB.Inspect(accessUnit).IsIdr ? _software!.Decode(accessUnit, captureTimestampMicros) : null;
    }

    private void SwitchToSoftware(string? reason)
    {
        _reason = reason;
        // A software decoder that already exists is kept rather than replaced.
        _software ??= _softwareFactory();
        Publish();
    }

    /// <summary>Keeps the retired decoder's counts and disposes of it.</summary>
    private void Retire(IVideoDecoder decoder)
    {
        // Counts are read before Dispose, while the decoder can still report them.
        _retiredDecoded += decoder.FramesDecoded;
        _retiredFailed += decoder.FailedAccessUnits;
        decoder.Dispose();
    }

    private void Publish(string? change = null)
    {
        IVideoDecoder decoder = _hardware ?? _software!;
        _isHardware = _hardware is not null;
        // The reason is appended only while decoding in software, to explain why the card is not
        // in use; for example, "h264 in software (there is no graphics device to decode on)".
        _description = _hardware is null && _reason is not null ? decoder.Description + " (" + _reason + ")" : decoder.Description;
        _log?.Invoke(change is null ? "decoder: " + _description : $"decoder: {_description} [{change}]");
    }
}
