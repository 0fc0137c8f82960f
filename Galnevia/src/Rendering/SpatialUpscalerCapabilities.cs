/*
 * Which upscalers the client's card can run, for the settings' choice, and why each of the others
 * cannot: the compute shaders (FSR 1 and NVIDIA Image Scaling) need a card that takes them and a
 * compiler that built them; the driver extensions (RTX and Intel video super resolution) and AMD's
 * AMF scaler answer through their own probes, which run once per card.
 */
using Galnevia.Client.Core;

namespace Galnevia.Client.Rendering;

internal static class SpatialUpscalerCapabilities
{
    /// <summary>The shader upscalers, in the order the settings offer them.</summary>
    private static readonly VideoUpscaler[] ShaderModes = [VideoUpscaler.Fsr1, VideoUpscaler.Nis];

    /// <summary>The upscalers the card can run; none without a card.</summary>
    public static async Task<IReadOnlyList<VideoUpscaler>> For(GraphicsInstance? graphics)
    {
        var available = new List<VideoUpscaler>();
        if (graphics is null)
        {
            return available;
        }

        if ((await ShaderProblemAsync(graphics).ConfigureAwait(false)).Length == 0)
        {
            available.AddRange(ShaderModes);
        }

        available.AddRange(await VideoVendorScaler.ProbeAsync(graphics).ConfigureAwait(false));
        if ((await AmfVideoScaler.ProbeAsync(graphics).ConfigureAwait(false)).Available)
        {
            available.Add(VideoUpscaler.AmfVideoSr);
        }

        return available;
    }

    /// <summary>Each upscaler the card cannot run, with the reason; an upscaler it can run is left out.</summary>
    public static async Task<IReadOnlyDictionary<VideoUpscaler, string>> ReasonsFor(GraphicsInstance? graphics)
    {
        var reasons = new Dictionary<VideoUpscaler, string>();
        if (graphics is null)
        {
            foreach (var mode in ShaderModes)
            {
                reasons[mode] = "hardware-device-unavailable";
            }
            reasons[VideoUpscaler.NvidiaVideoSr] = "unsupported_adapter";
            reasons[VideoUpscaler.IntelVideoSr] = "unsupported_adapter";
            reasons[VideoUpscaler.AmfVideoSr] = "hardware-device-unavailable";
            return reasons;
        }

        var shaders = await ShaderProblemAsync(graphics).ConfigureAwait(false);
        if (shaders.Length > 0)
        {
            foreach (var mode in ShaderModes)
            {
                reasons[mode] = shaders;
            }
        }

        foreach (var (mode, reason) in await VideoVendorScaler.ProbeReasonsAsync(graphics).ConfigureAwait(false))
        {
            reasons[mode] = reason;
        }

        var amf = await AmfVideoScaler.ProbeAsync(graphics).ConfigureAwait(false);
        if (!amf.Available)
        {
            reasons[VideoUpscaler.AmfVideoSr] = amf.Reason;
        }

        return reasons;
    }

    /// <summary>Empty when the shaders can run on the card; otherwise the code of what is missing.</summary>
    private static async Task<string> ShaderProblemAsync(GraphicsInstance graphics)
    {
        var problem = SpatialScaler.CapabilityProblem(graphics);
        if (problem.Length > 0)
        {
            return problem;
        }

        try
        {
            // The compile runs once per process; waiting for it here is what a settings page can afford.
            await SpatialShaders.Warmup().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return "shader-compiler-unavailable";
        }

        return string.Empty;
    }
}
