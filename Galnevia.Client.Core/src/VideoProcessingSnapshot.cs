/*
 * Holds an immutable snapshot of one monitor's upscaler state and renders it as a single
 * invariant-culture line of diagnostic text. DiagnosticText always runs Sanitized first, so the
 * output never carries undefined enum values, Auto as the active mode, control characters,
 * negative counters, or NaN, infinite or negative timings. Each call to Sanitized returns a new
 * record through a `with` copy and leaves the original unchanged.
 */
namespace Galnevia.Client.Core;

/// <summary>
/// Thread-safe presentation model for the GPU path. The render lock owns the mutable
/// <see cref="VideoUpscaler"/> reference; the UI reads a coherent snapshot instead of ownership.
/// </summary>
public sealed record VideoProcessingSnapshot(
    VideoUpscaler Requested,
    VideoUpscaler Active,
    string Backend,
    string Reason,
    int InputWidth,
    int InputHeight,
    int OutputWidth,
    int OutputHeight,
    double? CpuSubmitMs = null,
    double? GpuMs = null)
{
    public string? Adapter { get; init; }
    public string? Version { get; init; }
    public long? DeviceGeneration { get; init; }
    public string? GpuTimingScope { get; init; }
    /// <summary>
    /// These counters can arrive negative; Sanitized raises them to zero before they are printed.
    /// </summary>
    public long ProcessedFrames { get; init; }
    public long BypassedFrames { get; init; }
    public long Fallbacks { get; init; }

    /// <summary>Stable headless diagnostic text for one monitor.</summary>
    public string DiagnosticText(byte monitorId)
    {
        // Null prints as "unmeasured". Otherwise six significant digits with a dot decimal
        // separator, so 16.6666667 prints as "16.6667".
        static string Time(double? value) => value?.ToString("G6",
            System.Globalization.CultureInfo.InvariantCulture) ?? "unmeasured";
        // Working from the cleaned copy keeps free-text fields on one line and every number in a
        // valid range.
        var snap = Sanitized();
        return FormattableString.Invariant($"""
            video processing monitor {monitorId}: requested={snap.Requested}, active={snap.Active}, backend={snap.Backend}, version={snap.Version ?? "unknown"}, adapter={snap.Adapter ?? "unknown"}, generation={(snap.DeviceGeneration?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown")}, reason={snap.Reason}, input={snap.InputWidth}x{snap.InputHeight}, output={snap.OutputWidth}x{snap.OutputHeight}, cpu-submit-ms={Time(snap.CpuSubmitMs)}, gpu-processing-ms={Time(snap.GpuMs)}, gpu-scope={snap.GpuTimingScope ?? "unmeasured"}, renderer enhanced submissions={snap.ProcessedFrames}, renderer ordinary submissions={snap.BypassedFrames}, renderer fallback attempts={snap.Fallbacks}
            """);
    }

    /// <summary>Removes impossible sizes/timings before the value is emitted to headless feedback.</summary>
    public VideoProcessingSnapshot Sanitized()
    {
        // Computed first so that GpuTimingScope is kept only when a valid GPU time exists. If
        // GpuMs is NaN, the scope becomes null and prints as "unmeasured".
        var gpu = FiniteTime(GpuMs);
        return this with
        {
            Requested = Enum.IsDefined(Requested) ? Requested : VideoUpscaler.Linear,
            Active = Enum.IsDefined(Active) && Active != VideoUpscaler.Auto ? Active : VideoUpscaler.Linear,
            Backend = SafeText(Backend, 96),
            Reason = SafeText(Reason, 192),
            Adapter = Adapter is null ? null : SafeText(Adapter, 256),
            Version = Version is null ? null : SafeText(Version, 64),
            GpuTimingScope = gpu is null || GpuTimingScope is null ? null : SafeText(GpuTimingScope, 64),
            DeviceGeneration = DeviceGeneration is < 0 ? null : DeviceGeneration,
            InputWidth = Math.Clamp(InputWidth, 0, 65536),
            InputHeight = Math.Clamp(InputHeight, 0, 65536),
            OutputWidth = Math.Clamp(OutputWidth, 0, 65536),
            OutputHeight = Math.Clamp(OutputHeight, 0, 65536),
            CpuSubmitMs = FiniteTime(CpuSubmitMs),
            GpuMs = FiniteTime(GpuMs),
            ProcessedFrames = Math.Max(0, ProcessedFrames),
            BypassedFrames = Math.Max(0, BypassedFrames),
            Fallbacks = Math.Max(0, Fallbacks),
        };
    }

    /// <summary>
    /// Null, NaN, infinities and negatives become null. Zero is kept as a valid time.
    /// </summary>
    private static double? FiniteTime(double? value) => value is { } ms && double.IsFinite(ms) && ms >= 0 ? ms : null;
    /// <summary>
    /// Null becomes empty, the text is cut to the given number of UTF-16 chars, and each control
    /// char becomes a space, so "a\nb" yields "a b".
    /// </summary>
    private static string SafeText(string text, int length) => new((text ?? string.Empty)
        .Take(length).Select(c => char.IsControl(c) ? ' ' : c).ToArray());
}
