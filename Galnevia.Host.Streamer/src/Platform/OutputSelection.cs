/*
 * Picks the index of the first desktop-attached output whose device name matches the given name,
 * ignoring case.
 */
using Galnevia.Host.Platform.Capture;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// How a just-attached virtual display is matched to an enumerated output.
/// </summary>
internal static class OutputSelection
{
    /// <summary>
    /// The index of the enumerated output Windows currently reports for
    /// <paramref name="gdiDeviceName"/> -- the device the virtual display
    /// driver attached -- or <c>null</c> while no output carries that name.
    /// </summary>
    /// <remarks>
    /// Only outputs attached to the desktop qualify.
    /// </remarks>
    public static int? FindIndex(IReadOnlyList<DisplayOutput> outputs, string? gdiDeviceName)
    {
        ArgumentNullException.ThrowIfNull(outputs);

        // A null or empty name matches nothing, not even an output whose device name is empty.
        if (string.IsNullOrEmpty(gdiDeviceName))
        {
            return null;
        }

        foreach (var output in outputs)
        {
            // The output's own Index is returned, not its position in the list.
            if (output.AttachedToDesktop && string.Equals(output.DeviceName, gdiDeviceName, StringComparison.OrdinalIgnoreCase))
            {
                return output.Index;
            }
        }

        return null;
    }
}
