/*
 * Maps upscaling methods between their enum values, the words saved in settings, and the names
 * shown to a person. Parse and Word form a round trip that Normalize uses to make a saved word
 * canonical, with Auto as the fallback for anything unrecognized. Available builds the option list
 * a picker shows. Unavailable and UnavailableMethods check saved or probed methods against that
 * list to produce the sentences shown when a method cannot run.
 */
using Galnevia.Client.Core;

namespace Galnevia.Client.Rendering;

/// <summary>
/// The method names shown to a person, and the words they are saved as.
/// </summary>
internal static class VideoUpscalerChoices
{
    /// <summary>Sentinel for the universal method, which depends on what supports
    /// the active display rather than on one fixed method.</summary>
    public const string Auto = "auto";

    /// <summary>
    /// Trims and lowercases before matching, so mixed-case saved words such as "metalFx" still
    /// match; null, blank or unknown words all become Auto, and "off" is accepted as another word
    /// for LinearOff.
    /// </summary>
    public static VideoUpscaler Parse(string? word) => (word?.Trim().ToLowerInvariant()) switch
    {
        "linear" or "off" => VideoUpscaler.Linear,
        "fsr1" => VideoUpscaler.Fsr1,
        "nis" => VideoUpscaler.Nis,
        "metalfx" => VideoUpscaler.MetalFx,
        "nvidiavideosr" => VideoUpscaler.NvidiaVideoSr,
        "intelvideosr" => VideoUpscaler.IntelVideoSr,
        "amfvideosr" => VideoUpscaler.AmfVideoSr,
        "videotoolboxlowlatency" => VideoUpscaler.VideoToolboxLowLatency,
        _ => VideoUpscaler.Auto
    };

    /// <summary>
    /// Produces the saved form, which may be mixed case; any value without its own case, Auto
    /// included, gets the Auto word. Example: Normalize("off") parses to LinearOff and is saved as
    /// "linear".
    /// </summary>
    public static string Word(VideoUpscaler choice) => choice switch
    {
        VideoUpscaler.Linear => "linear",
        VideoUpscaler.Fsr1 => "fsr1",
        VideoUpscaler.Nis => "nis",
        VideoUpscaler.MetalFx => "metalFx",
        VideoUpscaler.NvidiaVideoSr => "nvidiaVideoSr",
        VideoUpscaler.IntelVideoSr => "intelVideoSr",
        VideoUpscaler.AmfVideoSr => "amfVideoSr",
        VideoUpscaler.VideoToolboxLowLatency => "videoToolboxLowLatency",
        _ => Auto
    };

    /// <summary>Canonical persisted word for a setting.</summary>
    public static string Normalize(string? word) => Word(Parse(word));

    /// <summary>
    /// Only the Off and Auto labels go through translation; method names stay as written.
    /// </summary>
    public static string Label(VideoUpscaler choice) => choice switch
    {
        VideoUpscaler.Linear => Galnevia.Client.Localization.Tr.T("Off — ordinary scaling"),
        VideoUpscaler.Fsr1 => "AMD FSR 1",
        VideoUpscaler.Nis => "NVIDIA Image Scaling",
        VideoUpscaler.MetalFx => "MetalFX Spatial",
        VideoUpscaler.NvidiaVideoSr => "NVIDIA RTX Video Super Resolution",
        VideoUpscaler.IntelVideoSr => "Intel Video Super Resolution",
        VideoUpscaler.AmfVideoSr => "AMD Video Super Resolution",
        VideoUpscaler.VideoToolboxLowLatency => "VideoToolbox Super Resolution",
        _ => Galnevia.Client.Localization.Tr.T("Auto")
    };

    /// <summary>
    /// Auto and LinearOff always lead the list. Supported methods follow, a null sequence counts as
    /// empty, undefined enum values are dropped, and repeats (including a supported Auto or
    /// LinearOff) appear once.
    /// </summary>
    public static IReadOnlyList<VideoUpscalerOption> Available(IEnumerable<VideoUpscaler> supported)
    {
        var choices = new List<VideoUpscalerOption>();
        choices.AddRange(new VideoUpscaler[] { VideoUpscaler.Auto, VideoUpscaler.Linear }
            .Concat(supported ?? Array.Empty<VideoUpscaler>())
            .Where(choice => Enum.IsDefined(choice))
            .Distinct()
            .Select(choice => new VideoUpscalerOption(choice, Label(choice))));
        return choices.AsReadOnly();
    }

    /// <summary>The one honest sentence shown when a remembered method cannot run
    /// here and the automatic fallback is playing instead. Explains the specific
    /// method and keeps what was saved — the fallback is never persisted.</summary>
    public static string Unavailable(string? kept, IReadOnlyList<VideoUpscalerOption> available)
    {
        // Because the saved word is parsed first, an unknown or empty word is checked as Auto,
        // which Available always lists, so it produces no message when the list came from
        // Available.
        var choice = Parse(kept);
        // An empty string means there is nothing to show; otherwise the message names the saved
        // method by its label, e.g. a saved "nis" missing from the list reports NVIDIA Image
        // Scaling.
        return available.Any(option => option.Value == choice)
            ? string.Empty
            : Galnevia.Client.Localization.Tr.F(
                "The saved choice ({0}) is unavailable here. Galnevia uses a supported method to show the picture.",
                Label(choice));
    }

    /// <summary>The diagnostic page's one sentence per method that could not be
    /// supported here: the method's own name and why it failed. The
    /// <c>reasons</c> map carries codes per method — this turns it into
    /// wording a person reads, never raw backend text.</summary>
    public static string UnavailableMethods(
        IReadOnlyDictionary<VideoUpscaler, string>? reasons,
        IReadOnlyList<VideoUpscalerOption> available)
    {
        // A reason is shown only for a defined, specific method that is not available. Lines are
        // ordered by enum value and joined by newlines, so with no such entries the result is
        // empty. Codes are trimmed and lowercased, both spellings of accepted_no_effect are
        // recognized, and null or unknown codes get a generic sentence.
        var lines = (reasons ?? new Dictionary<VideoUpscaler, string>())
            .Where(entry => Enum.IsDefined(entry.Key) && entry.Key is not (VideoUpscaler.Auto or VideoUpscaler.Linear))
            .Where(entry => !available.Any(option => option.Value == entry.Key))
            .OrderBy(entry => entry.Key)
            .Select(entry => Label(entry.Key) + ": " + CapabilityExplanation(entry.Value));
        return string.Join(Environment.NewLine, lines);
    }

    // Known failure codes; anything else is some other probe failure,
    // honestly described as such.
    private static string CapabilityExplanation(string? reason) => reason?.Trim().ToLowerInvariant() switch
    {
        "accepted_no_effect" or "accepted-no-effect" =>
            Galnevia.Client.Localization.Tr.T("The driver accepted the request, but the check did not confirm an image change. The driver setting may be disabled."),
        "not-supported" or "unsupported" =>
            Galnevia.Client.Localization.Tr.T("This method is unavailable on this device."),
        _ => Galnevia.Client.Localization.Tr.T("The capability check did not confirm support on this device.")
    };
}

internal sealed record VideoUpscalerOption(VideoUpscaler Value, string Text)
{
    /// <summary>
    /// Returns the label, so a control that displays items through ToString shows Text rather than
    /// the enum name.
    /// </summary>
    public override string ToString() => Text;
}
