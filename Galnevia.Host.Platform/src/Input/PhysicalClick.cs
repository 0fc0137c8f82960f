/*
 * Decides whether a click counts as made by mouse hardware, using only the origin code and the
 * low-level hook flags of the press and the release; the class holds no state.
 */
namespace Galnevia.Host.Platform.Input;

/// <summary>
///     Whether a click came from real mouse hardware.
///    
///     <para>
///     A click can be made without a human, by any process putting input into the
///     queue. Only a press whose origin is the hardware and whose press and release
///     both carry no injection flag stands for someone at the PC.
///     </para>
///     <para>
///     The press and the release are judged together, because a tool marking only
///     one of them as injected still has to be caught.
///     </para>
/// </summary>
internal static class PhysicalClick
{
    /// <summary>The event came off the mouse hardware.</summary>
    public const uint OriginHardware = 1;

    /// <summary>The event was put in the queue in code rather than by a mouse.</summary>
    public const uint OriginInjected = 2;

    /// <summary>A finger on a touch screen.</summary>
    public const uint PointerTouch = 2;

    /// <summary>A pen.</summary>
    public const uint PointerPen = 3;

    /// <summary>The event read with <c>WH_MOUSE_LL</c> went through <c>SendInput</c>.</summary>
    public const uint FlagInjected = 1;

    /// <summary>
    ///     The injection came from a process of lower integrity. Still made in code,
    ///     so still not physical mouse hardware.
    ///     </summary>
    public const uint FlagLowerIntegrityInjected = 2;

    /// <summary>
    /// The origin must be the hardware value, then the press and release flags are ORed and masked
    /// with both injection bits, so one set bit on either side refuses the click. For example,
    /// origin 1 with press 0 and release 2 gives 2, so the result is false. A null flag value adds
    /// no bits.
    /// </summary>
    public static bool Allows(uint origin, uint? downFlags, uint? upFlags) =>
        origin == OriginHardware && (((downFlags ?? 0) | (upFlags ?? 0))
            & (FlagInjected | FlagLowerIntegrityInjected)) == 0;
}
