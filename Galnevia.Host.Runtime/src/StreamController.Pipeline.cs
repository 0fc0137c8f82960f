/*
 * The encoder opening of a stream's pipeline. OpenEncoder turns what the stream holds now into the
 * encoder's options: the monitor's size scaled by the ladder's step, the step's frame rate and
 * speed, the ceiling the quality strategy moves and the buffer for the link, slices for a client
 * that cuts at NAL units, intra refresh on a lossy link, and the shared worker count of the
 * software encoder. After the opening it records what the encoder turned out to be, makes the
 * rate controls the stream needs, and publishes the rate the stream is held at and why.
 */
using Galnevia.Host.Runtime.Frames;
using Galnevia.Media;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime;

public sealed partial class StreamController
{
    private sealed partial class Pipeline
    {
        /// <summary>
        /// The share of each side a scale step of the ladder keeps: the whole picture, three
        /// quarters and a half. A scaled picture is offered only to a client that takes scaled
        /// streams, on an encoder that can scale.
        /// </summary>
        private static readonly double[] ScaleSides = [1.0, 0.75, 0.5];

        /// <summary>The stream's id, which is its monitor's.</summary>
        public byte StreamId => _monitor.Id;

        /// <summary>The relative cost of each scale step: the area each keeps.</summary>
        private double[] ScaleWeights =>
            _scalable && !_cardCannotScale ? [.. ScaleSides.Select(static side => side * side)] : [1.0];

        /// <summary>
        /// Opens an encoder for a source of <paramref name="width"/> by <paramref name="height"/>;
        /// <paramref name="encoderName"/> asks for that encoder by name.
        /// </summary>
        private IVideoEncoder OpenEncoder(IFrameSource source, int width, int height, string? encoderName = null)
        {
            using var opening = BeginEncoderOpen();
            var options = _owner._options;
            var weights = ScaleWeights;
            // The step is clamped to the levels there are, so a step of an earlier encoder fits.
            var step = _step with
            {
                Scale = Math.Min(_step.Scale, weights.Length - 1),
            };
            double side = ScaleSides[step.Scale];
            int pictureWidth = Math.Max(VideoEncoderOptions.MinDimension, (int)(width * side) & ~1);
            int pictureHeight = Math.Max(VideoEncoderOptions.MinDimension, (int)(height * side) & ~1);
            int rate = RateOf(step);

            // The ceiling starts at the asked bitrate and then follows the rate controls.
            int ceiling = Volatile.Read(ref _ceilingKbps);
            if (ceiling <= 0)
                ceiling = _bitrateKbps;
            _compensation.Reset();
            int toEncoder = EncoderKbps(ceiling);
            bool lossyLink = _lossy && !_lossyRefused;
            var texture = source as ITextureFrameSource;
            var encoderOptions = new VideoEncoderOptions(pictureWidth, pictureHeight, rate, toEncoder,
                encoderName ?? options.PreferredEncoder)
            {
                Direct3D11Device = texture?.TextureDevice ?? 0,
                CardVendorId = texture?.CardVendorId ?? 0,
                MinQuantizer = options.MinQuantizer,
                BufferKbits = _quality is { } quality
                    ? StreamController.BufferKbits(quality, Steady, pictureWidth, pictureHeight, rate, toEncoder,
                        lossyLink ? options.LossyBufferPictures : 0)
                    : 0,
                Slices = _cutAtNal ? Math.Clamp(options.Slices, 0, VideoEncoderOptions.MaxSlices) : 0,
                SoftwareThreads = Math.Clamp(Volatile.Read(ref _owner._softwareThreadTarget), 0, 8),
                SoftwareReconfiguration = _softwareReconfiguration ?? default,
                IntraRefreshPeriod = lossyLink
                    ? Math.Clamp((int)Math.Round(options.IntraRefreshPeriod.TotalSeconds * rate), 1, VideoEncoderOptions.MaxIntraRefreshPeriod)
                    : 0,
                Speed = step.Speed,
                SourceWidth = pictureWidth != width || pictureHeight != height ? width : 0,
                SourceHeight = pictureWidth != width || pictureHeight != height ? height : 0,
            };

            var encoder = _owner.CreateEncoder(encoderOptions,
                exactSoftware: string.Equals(encoderName, "libopenh264", StringComparison.OrdinalIgnoreCase));
            try
            {
                var software = encoder as FfmpegH264Encoder;
                bool onSoftware = software is not null && IsSoftwareH264(software);
                Volatile.Write(ref _encoderName, encoder.EncoderName);
                Volatile.Write(ref _configuredSoftwareWorkers, onSoftware ? software!.ConfiguredSoftwareThreads : 0);
                Volatile.Write(ref _pictureWidth, encoder.Width);
                Volatile.Write(ref _pictureHeight, encoder.Height);
                Volatile.Write(ref _speed, step.Speed);
                Volatile.Write(ref _ceilingKbps, ceiling);
                Volatile.Write(ref _encoderKbps, toEncoder);
                _step = step;
                _rate = rate;
                _changes.Rate = Math.Clamp(rate, 1, byte.MaxValue);
                _bitrateLive = TakesBitrateLive(encoder);
                // On a lossy link the encoder refreshes its picture by itself.
                Volatile.Write(ref _refreshing, encoderOptions.IntraRefreshPeriod > 0 ? 1 : 0);
                _onCard = encoder is ITextureVideoEncoder { TextureDevice: not 0 };
                _prepareI420 = encoder is II420VideoEncoder { AcceptsI420: true } && source is IPreparedI420FrameSource;
                _softwareAccounting = onSoftware;
                _captureCardVendorId = texture?.CardVendorId ?? 0;
                // A card encoder that was asked to scale and did not leaves the picture whole from
                // here on.
                if (encoderOptions.SourceWidth != 0 && (encoder.Width != pictureWidth || encoder.Height != pictureHeight))
                    _cardCannotScale = true;
                MakeRateControls(encoder, ceiling, onSoftware);
                Volatile.Write(ref _encoderConfiguration, EncoderConfiguration(encoder, encoderOptions, width, height));
                PublishTarget(rate);
                _owner._logger.LogInformation("Stream {StreamId}: encoder {Encoder} opened at {Width}x{Height}, {Rate} frames a second, {Kbps} kbit/s ({Step})",
                    StreamId, encoder.EncoderName, encoder.Width, encoder.Height, rate, toEncoder, step);
                return encoder;
            }
            catch
            {
                encoder.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Makes the rate controls a stream with a quality strategy needs, once: the software rate
        /// control for the software encoder, the automatic ceiling for any other, and the ladder;
        /// a ladder already there follows the new encoder's levels.
        /// </summary>
        private void MakeRateControls(IVideoEncoder encoder, int ceiling, bool onSoftware)
        {
            if (_quality is null)
                return;
            int highest = Math.Max(VideoEncoderOptions.MinBitrateKbps, _bitrateKbps);
            int lowest = Math.Max(VideoEncoderOptions.MinBitrateKbps, highest / 4);
            int start = Math.Clamp(ceiling, lowest, highest);
            if (onSoftware)
            {
                if (_softwareRate is null && !_softwareRateOff)
                {
                    _softwareRate = new SoftwareBitrateControl(start, lowest, _owner._options.SoftwareBitrate, highest);
                    _softwareRatePixels = (long)encoder.Width * encoder.Height;
                }
            }
            else if (_auto is null && !_softwareRateOff)
            {
                _auto = new AutoCeiling(start, lowest, highest, VideoEncoderOptions.MinBitrateKbps, _owner._options.AutoCeiling);
                _ceilingPixels = (long)encoder.Width * encoder.Height;
            }

            if (_ladderOff)
                return;
            int levels = _owner.SpeedLevelsOf(encoder.EncoderName);
            if (_ladder is null)
                _ladder = new LoadLadder(levels, ScaleWeights, _owner._options.Load, LoadLadder.RatesFor(_fps));
            else
                _ladder.Limit(levels, ScaleWeights);
        }

        /// <summary>Publishes the rate the stream is held at, and why.</summary>
        private void PublishTarget(int rate)
        {
            var cause = rate < _fps ? _rateCause
                : SoftwareCapped ? RateCause.SoftwareEncoding
                : RateCause.None;
            Volatile.Write(ref _target, new RateTarget(rate, _askedFps, cause,
                cause == RateCause.None ? BusyStage.None : _rateStage, _rateWorker));
        }
    }
}
