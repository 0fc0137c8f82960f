/*
 * Wakes the display by injecting two relative mouse moves, one pixel right and then one pixel
 * left, in a single SendInput call, so the pointer ends where it began.
 */
using Windows.Win32;
using Windows.Win32.UI.Input.KeyboardAndMouse;

namespace Galnevia.Host.Platform.Input;

/// <summary>
/// Nudges the display out of standby using a pair of relative mouse moves that net to zero.
/// </summary>
public static class DisplayWake
{
    /// <summary>The <c>dwExtraInfo</c> value that tags the injected events as synthetic.</summary>
    private const uint SyntheticMark = 0x46565731;

    /// <summary>
    /// Sends two relative mouse moves of +1 and -1 pixel, tagged with <see cref="SyntheticMark"/>.
    /// Returns False when <c>SendInput</c> did not inject both events (for example when blocked by a
    /// higher-integrity desktop).
    /// </summary>
    public static unsafe bool Nudge()
    {
        // Both events share one array, so SendInput inserts them as one batch with no other input
        // between the two moves.
        INPUT* inputs = stackalloc INPUT[2];
        inputs[0] = new INPUT
        {
            type = INPUT_TYPE.INPUT_MOUSE,
            Anonymous = new() { mi = new MOUSEINPUT { dx = 1, dy = 0, dwFlags = MOUSE_EVENT_FLAGS.MOUSEEVENTF_MOVE, dwExtraInfo = SyntheticMark } },
        };
        inputs[1] = new INPUT
        {
            type = INPUT_TYPE.INPUT_MOUSE,
            Anonymous = new() { mi = new MOUSEINPUT { dx = -1, dy = 0, dwFlags = MOUSE_EVENT_FLAGS.MOUSEEVENTF_MOVE, dwExtraInfo = SyntheticMark } },
        };
        // SendInput returns how many events it inserted. Anything short of 2 counts as failure,
        // including the case where only the first move got through and left the pointer one pixel
        // off.
        return PInvoke.SendInput(2u, inputs, sizeof(INPUT)) == 2u;
    }
}
