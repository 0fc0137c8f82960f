/*
 * Tests cover the diagnostic recorder writing video, system audio and a manifest, the camera
 * section's shared buffer, and FallbackH264Decoder moving from a card decoder to software.
 * Recorder tests build options through Options with one 64x48 stream and feed hand-made H.264
 * units from AnnexB. The decoder tests inject two FakeDecoders and a FakeDevice, so which decoder
 * gives a picture, and when, is fully set by the test.
 */
using Galnevia.Media;
using Galnevia.Media.Camera;
using Galnevia.Media.Diagnostics;

namespace Galnevia.Tests.Media;

public class RecordingAndDecodingTests
{
    /// <summary>
    /// 4x3 macroblocks of 16 pixels make 64x48, the size the stream is declared with in Options.
    /// </summary>
    private static readonly byte[] Keyframe = AnnexB.Unit(AnnexB.Sps(4, 3, 0), AnnexB.Pps, AnnexB.IdrSlice);
    private static readonly byte[] Delta = AnnexB.Unit(AnnexB.DeltaSlice);

    /// <summary>
    /// Timestamps below are in microseconds and sit after ClockOriginMicros. Stream 1 is the only
    /// stream.
    /// </summary>
    private static DiagnosticRecordingOptions Options(string root) => new()
    {
        Directory = root,
        PairId = Guid.NewGuid(),
        Side = DiagnosticRecordingSide.Host,
        ClockOriginMicros = 1_000_000,
        StartedUtc = DateTimeOffset.UtcNow,
        Streams = [new DiagnosticVideoStream(1, 64, 48)],
    };

    [Fact]
    public async Task RecorderPublishesVideoSoundAndManifest()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var options = Options(root);
            await using var recorder = DiagnosticMediaRecorder.Create(options);
            Assert.True(recorder.TryWriteVideo(1, 1, 1_010_000, 1_011_000, true, 64, 48, Keyframe));
            Assert.True(recorder.TryWriteVideo(1, 2, 1_043_000, 1_044_000, false, 64, 48, Delta));
            Assert.True(recorder.TryWriteSystemAudio(1, 1_020_000, new short[1920]));
            // 80 ms later than the first frame's end: 60 ms of silence go before it.
            Assert.True(recorder.TryWriteSystemAudio(2, 1_100_000, new short[1920]));
            var result = await recorder.Stop();

            Assert.True(result.Succeeded);
            Assert.Equal(DiagnosticMediaStopReason.User, result.Reason);
            Assert.Equal(Path.Combine(root, $"{options.PairId:N}-host"), result.Directory);
            Assert.Equal(2, result.Streams.Single().Frames);
            Assert.Equal(["frames.ndjson", "stream-1.mkv", "system-audio.wav"], result.Files.Select(f => f.Name));
            Assert.True(File.Exists(Path.Combine(result.Directory, "manifest.json")));
            Assert.Equal(2, result.AudioFrames);
            // 2880 samples per channel is 60 ms at 48,000 per second; the check allows more
            // silence than that.
            Assert.True(result.AudioSilenceSamplesPerChannel >= 2880);
            var wave = File.ReadAllBytes(Path.Combine(result.Directory, "system-audio.wav"));
            // The file is a 44-byte header plus 4 bytes per sample frame (two channels of 16
            // bits), counting both the written audio and the silence.
            Assert.Equal(44 + (2 * 960 + result.AudioSilenceSamplesPerChannel) * 4, wave.Length);
            // Bytes 40 to 43 of the 44-byte WAV header hold the data chunk size, which must cover
            // everything after the header.
            Assert.Equal(wave.Length - 44, BitConverter.ToInt32(wave, 40));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task RecordingWithoutAKeyframeFails()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // System audio is off, so only the video stream can cause the result.
            await using var recorder = DiagnosticMediaRecorder.Create(Options(root) with { SystemAudio = false });
            Assert.True(recorder.TryWriteVideo(1, 1, 1_010_000, 1_011_000, false, 64, 48, Delta));
            var result = await recorder.Stop();

            Assert.False(result.Succeeded);
            Assert.Equal("missing-keyframe", result.Failure);
            // The delta frame with no keyframe before it is counted as skipped, not written.
            Assert.Equal(1, result.Streams.Single().Skipped);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void CameraSectionCarriesPicturesAndCards()
    {
        var section = new byte[CameraSectionLayout.SectionBytes];
        var writer = new CameraSectionWriter(section);
        var reader = new CameraSectionReader(section);
        var canvas = CameraSectionLayout.Canvases[0];
        var picture = Enumerable.Range(0, canvas.Nv12Bytes).Select(i => (byte)(i * 7)).ToArray();
        var read = new byte[canvas.Nv12Bytes];

        // The section is still all zero bytes, so the reader finds no magic.
        Assert.Equal(CameraBlackReason.BadMagic, reader.Read(0, read).Reason);
        writer.Initialize();
        Assert.Equal(new CameraReadResult(CameraReadOutcome.Card, CameraBlackReason.None, CameraSectionLayout.SlotNoSignalCard), reader.Read(0, read));
        // The no-signal card is a picture, not plain black: some luma byte differs from the black
        // level.
        Assert.Contains(read[..canvas.UvOffset], value => value != CameraSectionLayout.Nv12BlackY);

        Assert.True(writer.PublishCanvas(0, picture));
        Assert.Equal(CameraReadOutcome.Live, reader.Read(0, read).Outcome);
        Assert.Equal(picture, read);

        writer.Pause();
        // A paused writer refuses new pictures, and readers get the paused card instead.
        Assert.False(writer.PublishCanvas(0, picture));
        Assert.Equal(CameraSectionLayout.SlotPausedCard, reader.Read(0, read).Slot);
        writer.Retire();
        // Retire clears the magic, so the reader answers black with slot -1.
        Assert.Equal(new CameraReadResult(CameraReadOutcome.Black, CameraBlackReason.BadMagic, -1), reader.Read(0, read));
    }

    [Fact]
    public void CardDecoderGivingNoPictureForThreeKeyframesMovesToSoftware()
    {
        // The card decoder never yields a picture; the software one always does.
        var card = new FakeDecoder(() => null);
        var software = new FakeDecoder(() => VideoFrame.Create(16, 16));
        using var decoder = new FallbackH264Decoder(new FakeDevice(), null, _ => card, () => software);
        Assert.True(decoder.IsHardware);

        Assert.Null(decoder.Decode(Keyframe, 1));
        Assert.Null(decoder.Decode(Delta, 2));
        // Only keyframes count toward the switch: the delta at 2 is not one of the three.
        Assert.Null(decoder.Decode(Keyframe, 3));
        using var picture = decoder.Decode(Keyframe, 4);

        Assert.NotNull(picture);
        Assert.False(decoder.IsHardware);
        Assert.True(card.Disposed);
        Assert.Contains("3 keyframes", decoder.Description);
        // The counter covers software output only, so the one picture after the switch gives 1.
        Assert.Equal(1, decoder.FramesDecoded);
    }

    [Fact]
    public void SoftwareTakesOverFromAFailingCardAtTheNextKeyframe()
    {
        // The card decoder fails on every call, carrying the reason "device removed".
        var card = new FakeDecoder(() => throw new VideoCodecException("device removed"));
        var software = new FakeDecoder(() => VideoFrame.Create(16, 16));
        using var decoder = new FallbackH264Decoder(new FakeDevice(), null, _ => card, () => software);

        // Software cannot start on a delta frame, so this one yields nothing.
        Assert.Null(decoder.Decode(Delta, 1));
        using var picture = decoder.Decode(Keyframe, 2);

        Assert.NotNull(picture);
        // Both fakes describe themselves as "h264 in software", so the card's failure reason
        // appears after it in parentheses.
        Assert.Equal("h264 in software (device removed)", decoder.Description);
    }

    /// <summary>
    /// A device is always found and never reported lost, so only the fake decoders decide the
    /// switch.
    /// </summary>
    private sealed class FakeDevice : IVideoDeviceSource
    {
        public bool TryGetDevice(out VideoDevice device, out string reason)
        {
            device = new VideoDevice(1, "card", 1);
            reason = string.Empty;
            return true;
        }

        public bool IsLost(VideoDevice device) => false;
    }

    /// <summary>
    /// FramesDecoded grows only when the supplied function gives a frame.
    /// </summary>
    private sealed class FakeDecoder(Func<VideoFrame?> decode) : IVideoDecoder
    {
        public bool Disposed { get; private set; }
        public long FailedAccessUnits => 0;
        public long FramesDecoded { get; private set; }
        public string Description => "h264 in software";
        public bool IsHardware => false;

        public VideoFrame? Decode(ReadOnlySpan<byte> accessUnit, long captureTimestampMicros)
        {
            var frame = decode();
            if (frame is not null) FramesDecoded++;
            return frame;
        }

        public void Reset() { }
        public void Dispose() => Disposed = true;
    }
}
