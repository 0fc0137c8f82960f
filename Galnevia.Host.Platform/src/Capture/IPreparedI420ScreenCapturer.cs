/*
 * The contract of a screen capturer that can turn its pictures into I420 of a chosen size on the
 * graphics card before they reach memory, so the software encoder gets its planes without a
 * conversion of its own. Each picture comes as exactly one of I420 and BGRA: BGRA where the card
 * could not prepare it.
 */
namespace Galnevia.Host.Platform.Capture;

/// <summary>A capturer that prepares I420 pictures on the card.</summary>
public interface IPreparedI420ScreenCapturer : IScreenCapturer
{
    /// <summary>
    /// Asks for the pictures as I420 of this size from now on; false when the card cannot make
    /// them, and the pictures then stay BGRA.
    /// </summary>
    bool TryPrepareI420(int width, int height);

    /// <summary>
    /// Waits for the next picture and gives it as I420 when prepared, or else as BGRA; the other
    /// output stays empty. False when no new picture came within the time.
    /// </summary>
    bool TryAcquirePreparedFrame(int timeoutMs, out CapturedI420Frame i420, out CapturedFrame bgra);

    /// <summary>Gives the last picture again, in the same way; false when there is none.</summary>
    bool TryRepeatPreparedFrame(ref CapturedI420Frame i420, ref CapturedFrame bgra);
}
