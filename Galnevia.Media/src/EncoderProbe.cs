/*
 * Times every H.264 encoder candidate in turn on a generated picture and turns the results into a
 * text table. Run loads FFmpeg and calls Probe once per name in Candidates, keeping their order.
 * Probe opens the engine and hands it to Measure, which feeds warm-up and measured frames, times
 * each Encode call, and builds one EncoderProbeResult. An engine that fails to open, throws while
 * encoding or gives no output still gets a result, marked failed, so every candidate shows up in
 * Format's table.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Galnevia.Media;

/// <summary>
/// Measures each H.264 encoder candidate on a synthetic pattern, with no microphone, camera, display or network involved.
/// Loads the FFmpeg libraries before it probes.
/// </summary>
public sealed class EncoderProbe
{
    public EncoderProbe(EncoderProbeOptions? options = null)
    {
        // With no options the probe uses 1920x1080 at 60 fps and 20000 kbit/s; the last two
        // numbers set the warm-up and measured frame counts.
        Options = options ?? new EncoderProbeOptions(1920, 1080, 60, 20000, 10, 120);
        // Checks the size, rate and bitrate once here with no engine named, so bad options fail at
        // construction rather than once per candidate.
        new VideoEncoderOptions(Options.Width, Options.Height, Options.Fps, Options.BitrateKbps, null).Validate();
        ArgumentOutOfRangeException.ThrowIfLessThan(Options.WarmupFrames, 0);
        // At least one measured frame is required, because Measure divides by the measured count
        // and reads the last sorted timing.
        ArgumentOutOfRangeException.ThrowIfLessThan(Options.MeasuredFrames, 1);
    }

    public EncoderProbeOptions Options { get; }

    public static IReadOnlyList<string> Candidates => FfmpegH264Encoder.AutomaticOrder;

    /// <summary>Every engine in <see cref="FfmpegH264Encoder.AutomaticOrder"/>, in that order.</summary>
    public IReadOnlyList<EncoderProbeResult> Run()
    {
        FfmpegLoader.Load(null);

        List<EncoderProbeResult> results = [];
        foreach (string name in Candidates)
        {
            // Probe turns an open failure into a failed result, so each candidate gives exactly
            // one entry.
            results.Add(Probe(name));
        }

        return results;
    }

    /// <summary>
    /// One engine: it is opened at the resolution and rate the options name, fed the synthetic pattern, and handed
    /// <see cref="EncoderProbeOptions.WarmupFrames"/> frames the results do not count before the measured ones.
    /// </summary>
    public EncoderProbeResult Probe(string encoderName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(encoderName);
        FfmpegLoader.Load(null);

        VideoEncoderOptions options = new(Options.Width, Options.Height, Options.Fps, Options.BitrateKbps, encoderName);

        // This stopwatch is only stopped by Measure after the first Encode call returns, so
        // OpenMilliseconds covers construction plus the first frame.
        Stopwatch open = Stopwatch.StartNew();
        FfmpegH264Encoder encoder;
        try
        {
            encoder = new FfmpegH264Encoder(options, encoderName, false, false);
        }
        catch (Exception error) when (error is VideoCodecException or DllNotFoundException or InvalidOperationException)
        {
            // An engine this build or this hardware lacks is reported as failed rather than left out.
            return Failed(encoderName, error.Message);
        }

        // The encoder is disposed when measuring ends, whether Measure returns or throws.
        using (encoder)
        {
            return Measure(encoder, open);
        }
    }

    /// <summary>A table in the order it was probed, for printing or pasting into a bug report.</summary>
    public static string Format(IEnumerable<EncoderProbeResult> results)
    {
        StringBuilder report = new();
        report.AppendLine("encoder       state    fps     avg ms  p95 ms  max ms  convert ms  lag  kbit/s   coded size");
        foreach (EncoderProbeResult result in results)
        {
            // Engines that never opened get only their name and reason, with no timing columns.
            if (!result.Opened)
            {
                report.AppendLine(CultureInfo.InvariantCulture, $"{result.EncoderName,-13} failed   {result.FailureReason}");
                continue;
            }

            // An engine that opened but held any picture past the call that took it in is shown as
            // unusable.
            string verdict = result.IsUsable ? "ok" : "unusable";
            // The invariant culture keeps the decimal point the same on every machine, so reports
            // can be compared.
            report.AppendLine(CultureInfo.InvariantCulture,
                $"{result.EncoderName,-13} {verdict,-8} {result.FramesPerSecond,6:F1}  {result.AverageEncodeMilliseconds,6:F2}  {result.P95EncodeMilliseconds,6:F2}  "
                + $"{result.MaxEncodeMilliseconds,6:F2}  {result.AverageConvertMilliseconds,10:F2}  {result.OutputLagFrames,3}  {result.MeasuredBitrateKbps,6:F0}   "
                + $"{result.CodedWidth}x{result.CodedHeight}");
        }

        return report.ToString();
    }

    private EncoderProbeResult Measure(FfmpegH264Encoder encoder, Stopwatch opening)
    {
        int total = Options.WarmupFrames + Options.MeasuredFrames;
        List<long> times = new(Options.MeasuredFrames);
        long convert = 0;
        long bytes = 0;
        int frames = 0;
        // Stays -1 when no measured call returns output, which matches the value a failed result
        // carries.
        int lagFrames = -1;
        string? failure = null;

        using VideoFrame picture = VideoFrame.Create(Options.Width, Options.Height, 0L);
        try
        {
            for (int index = 0; index < total; index++)
            {
                // One picture buffer is refilled for each frame; the timestamp is set to the frame
                // index so each output can be matched to its input.
                SyntheticPattern.Fill(picture, index);
                picture.CaptureTimestampMicros = index;

                long begin = Stopwatch.GetTimestamp();
                using EncodedAccessUnit? result = encoder.Encode(picture, false);
                long elapsed = Stopwatch.GetTimestamp() - begin;

                // The first call ends the open timing, whether or not that frame is a warm-up
                // frame.
                if (index == 0)
                {
                    opening.Stop();
                }

                if (index < Options.WarmupFrames)
                {
                    continue;
                }

                // Calls that return nothing are still timed, so the average includes frames the
                // encoder only buffered.
                times.Add(elapsed);
                convert += encoder.LastConversionTicks;
                if (result is not null)
                {
                    frames++;
                    bytes += result.Length;
                    // The output's timestamp is read back as the index of the frame it came from;
                    // output carrying index 7 returned at index 9 gives a lag of 2.
                    lagFrames = Math.Max(lagFrames, (int)(index - result.CaptureTimestampMicros));
                }
            }
        }
        catch (VideoCodecException error)
        {
            failure = error.Message;
        }

        // An engine that ran without throwing but never gave output is treated as failed, not as
        // infinitely fast.
        if (failure is null && frames == 0)
        {
            failure = "the encoder produced no output.";
        }

        if (failure is not null || times.Count == 0)
        {
            EncoderProbeResult failed = Failed(encoder.EncoderName, failure ?? "no frames measured.");
            // Copies the failed result but keeps whether the engine ran on hardware, since it did
            // open.
            return failed with
            {
                IsHardware = encoder.IsHardware,
            };
        }

        // Converts Stopwatch ticks to milliseconds.
        double tick = 1000d / Stopwatch.Frequency;
        List<long> sorted = times.Order().ToList();
        double averageMilliseconds = times.Average() * tick;
        // An average of 4 ms per call gives 250 frames per second.
        double framesPerSecond = 1000d / averageMilliseconds;
        // The measured frames are treated as that many seconds of video at the target rate: 120
        // frames at 60 fps is 2 s, so 5,000,000 bytes gives 20000 kbit/s.
        double seconds = times.Count / (double)Options.Fps;

        // The 95th-percentile index is ceil(count × 0.95) − 1, clamped to the last entry: 120
        // timings pick sorted[113], and a single timing picks sorted[0].
        return new EncoderProbeResult(
            encoder.EncoderName,
            Opened: true,
            FailureReason: null,
            encoder.IsHardware,
            opening.Elapsed.TotalMilliseconds,
            framesPerSecond,
            averageMilliseconds,
            sorted[Math.Min(sorted.Count - 1, (int)Math.Ceiling(sorted.Count * 0.95) - 1)] * tick,
            sorted[^1] * tick,
            convert / (double)times.Count * tick,
            lagFrames,
            bytes * 8.0 / seconds / 1000d,
            encoder.CodedWidth,
            encoder.CodedHeight);
    }

    /// <summary>
    /// Lag -1 makes IsUsable false, and all timings are zero.
    /// </summary>
    private static EncoderProbeResult Failed(string name, string reason) =>
        new(name, false, reason, false, 0, 0, 0, 0, 0, 0, -1, 0, 0, 0);
}

/// <summary>
/// What one engine did with the probe. Engines that failed to open are listed beside the ones with timings, with the
/// reason they failed.
/// </summary>
/// <param name="OutputLagFrames">The most frames any output trailed its input by; -1 when nothing came out.</param>
public sealed record EncoderProbeResult(
    string EncoderName,
    bool Opened,
    string? FailureReason,
    bool IsHardware,
    double OpenMilliseconds,
    double FramesPerSecond,
    double AverageEncodeMilliseconds,
    double P95EncodeMilliseconds,
    double MaxEncodeMilliseconds,
    double AverageConvertMilliseconds,
    int OutputLagFrames,
    double MeasuredBitrateKbps,
    int CodedWidth,
    int CodedHeight)
{
    /// <summary>Opened, and every picture came out of the same call that took it in.</summary>
    public bool IsUsable => Opened && OutputLagFrames == 0;
}
