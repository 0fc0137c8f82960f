/*
 * Reads the system tick of the last keyboard or mouse input, with 0 returned when the read fails.
 */
using Windows.Win32;
using Windows.Win32.UI.Input.KeyboardAndMouse;

namespace Galnevia.Host.Platform.Input;

/// <summary>
///     When Windows last heard from a mouse or a keyboard.
/// </summary>
public static class LastInput
{
    /// <summary>
    ///     The tick count of the last input Windows received, or 0 when it cannot
    ///     be read.
    /// </summary>
    public static unsafe uint Tick()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)sizeof(LASTINPUTINFO) };
        // cbSize has to be set before the call; dwTime is a 32-bit millisecond tick and wraps
        // about every 49.7 days.
        return PInvoke.GetLastInputInfo(&info) ? info.dwTime : 0;
    }
}
