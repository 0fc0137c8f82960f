/*
 * What local input is turned into: the calls that carry keys, text, pointer, buttons, wheel and
 * Ctrl+Alt+Del to the remote PC. SessionInput drives it; a session (or a relay in front of one)
 * implements it.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Input;

/// <summary>The remote end of local input. Calls may come from any thread.</summary>
public interface IRemoteInput
{
    /// <summary>One key transition by PC Set 1 scan code.</summary>
    void SendKey(ushort scanCode, bool extended, bool up);

    /// <summary>The local lock keys: which are known, and which of those are on.</summary>
    void SendKeyboardIndicators(LockKeys known, LockKeys on) { }

    /// <summary>Text for the guest to type with its own layout; an input that carries no text drops it.</summary>
    void SendText(string text) { }

    /// <summary>An absolute pointer position on one monitor, in its pixels.</summary>
    void SendPointerAbs(byte monitorId, ushort x, ushort y);

    /// <summary>A relative pointer movement.</summary>
    void SendPointerRel(short dx, short dy);

    /// <summary>A button going down or up where the pointer is.</summary>
    void SendButton(PointerButton button, bool down);

    /// <summary>A button going down or up at a position; by default the position goes first.</summary>
    void SendButtonAt(byte monitorId, ushort x, ushort y, PointerButton button, bool down)
    {
        SendPointerAbs(monitorId, x, y);
        SendButton(button, down);
    }

    /// <summary>One wheel step of <paramref name="delta"/>, vertical unless <paramref name="horizontal"/>.</summary>
    void SendWheel(short delta, bool horizontal);

    /// <summary>Ctrl+Alt+Del, which the host performs as the secure attention sequence.</summary>
    void SendSas();
}
