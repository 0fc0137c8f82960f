/*
 * Records every keyboard and pointer command sent to the remote side as a short line of text,
 * under one lock and in arrival order. The send methods are virtual, so a subclass can filter
 * commands before they reach the recorder. Add is the single place the list grows, and Events
 * hands out copies.
 */
using Galnevia.Client.Input;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// Remembers, in the order received, the commands that are given to the session.
/// </summary>
internal class RecordingRemote : IRemoteInput
{
    /// <summary>
    /// Keeps the commands apart, because the tests use the fake from different threads.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// The commands that the fake has remembered, in the order received.
    /// </summary>
    private readonly List<string> _events = [];

    /// <summary>
    /// Gives the commands that the fake has remembered.
    /// </summary>
    public List<string> Events
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy, so a test can enumerate it while other threads keep adding.
                return _events.ToList();
            }
        }
    }

    /// <summary>
    /// Remembers the sending of one command to the remote PC.
    /// </summary>
    public virtual void SendKey(ushort scanCode, bool extended, bool up) => Add(
        $"key {scanCode}{(extended ? "e" : string.Empty)} {(up ? "up" : "down")}");

    /// <summary>
    /// Remembers the position of the pointer with reference to the whole screen.
    /// </summary>
    public virtual void SendPointerAbs(byte monitorId, ushort x, ushort y) => Add($"abs {monitorId} {x} {y}");

    /// <summary>
    /// Remembers the movement of the mouse on the remote PC.
    /// </summary>
    public virtual void SendPointerRel(short dx, short dy) => Add($"rel {dx} {dy}");

    /// <summary>
    /// Remembers the press of a mouse button on the remote PC.
    /// </summary>
    public virtual void SendButton(PointerButton button, bool down) => Add(
        $"button {button} {(down ? "down" : "up")}");

    /// <summary>
    /// Remembers the turning of the wheel on the remote PC.
    /// </summary>
    public virtual void SendWheel(short delta, bool horizontal) => Add($"wheel {delta}{(horizontal ? " h" : string.Empty)}");

    /// <summary>
    /// Remembers the request for Secure Attention on the remote PC.
    /// </summary>
    public virtual void SendSas() => Add("sas");

    /// <summary>
    /// Removes the commands that the fake has remembered.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            // Clearing under the same lock as Add keeps a command that arrives during the clear
            // from being half-lost.
            _events.Clear();
        }
    }

    /// <summary>
    /// Adds one text to the commands that the fake has remembered.
    /// </summary>
    /// <param name="text">Gives back the command text.</param>
    protected void Add(string text)
    {
        lock (_gate)
        {
            _events.Add(text);
        }
    }
}
