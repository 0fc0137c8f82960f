/*
 * Turns each stream's statistics into one or two single-line text notes. The first note is the
 * encoder's configuration text, cut to a fixed length, and it appears only when that text is not
 * blank. The second note always appears and reports the encoder input path, the prepared-I420
 * counters, the worker count and the sizes. Every value is bounded before it is written.
 */
using Galnevia.Host.Runtime;

namespace Galnevia.Host.Streamer.Diagnostics;

internal static class HostStreamDiagnosticNotes
{
    private const int EncoderConfigurationDiagnosticLimit = 2048;

    public static IReadOnlyList<string> Of(IReadOnlyList<StreamStatistics> streams)
    {
        // The capacity is two per stream because each stream adds at most two notes.
        var notes = new List<string>(streams.Count * 2);
        foreach (var stats in streams)
        {
            if (!string.IsNullOrWhiteSpace(stats.EncoderConfiguration))
            {
                // The text is cut to 2048 characters, and control characters such as line breaks
                // become spaces, so a note never spans lines.
                notes.Add(new string(stats.EncoderConfiguration
                    .Take(EncoderConfigurationDiagnosticLimit)
                    .Select(c => char.IsControl(c) ? ' ' : c)
                    .ToArray()));
            }

            // Only three known path names pass through. Anything else, null included, is reported
            // as "unobserved".
            var actual = stats.EncoderInputPath is "bgra" or "prepared-i420" or "d3d11-texture"
                ? stats.EncoderInputPath
                : "unobserved";
            // Formatting is culture-invariant, and the flag is written as "true" or "false".
            // Counts below zero show as 0. Each dimension is clamped to 0..65536, so a width of -1
            // shows as 0 and a width of 70000 shows as 65536.
            notes.Add(FormattableString.Invariant(
                $"encoder-input stream={stats.StreamId} actual={actual} prepared-i420-active={stats.PreparedI420Active.ToString().ToLowerInvariant()} prepared-i420-frames={Math.Max(0, stats.PreparedI420Frames)} configured-software-workers={Math.Max(0, stats.ConfiguredSoftwareWorkers)} source={Math.Clamp(stats.Width, 0, 65536)}x{Math.Clamp(stats.Height, 0, 65536)} picture={Math.Clamp(stats.PictureWidth, 0, 65536)}x{Math.Clamp(stats.PictureHeight, 0, 65536)}"));
        }

        return notes;
    }
}
