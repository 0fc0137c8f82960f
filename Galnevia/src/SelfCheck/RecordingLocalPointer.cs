/*
 * Records each hold, re-hold, move and release request as a text event, and tracks whether the
 * pointer is held and under which window.
 */
using System.Drawing;
using Galnevia.Client.Input;

namespace Galnevia.Client.SelfCheck;

internal sealed class RecordingLocalPointer : ILocalPointer
{
    public bool Refuses { get; set; }

    /// <summary>What was asked of the pointer, in order, as text.</summary>
    public List<string> Events { get; } = new();

    public bool IsHeld { get; private set; }

    /// <summary>The window the pointer was last held under.</summary>
    public nint Window { get; private set; }

    public bool Hold(nint window, Point screenPoint)
    {
        // When refusing, nothing is held and Window keeps its earlier value; only the refusal is
        // logged.
        if (Refuses)
        {
            Events.Add("refused");
            return false;
        }

        IsHeld = true;
        Window = window;
        Events.Add($"hold {screenPoint.X},{screenPoint.Y}");
        return true;
    }

    public void HoldAgain(Point screenPoint)
    {
        Events.Add($"again {screenPoint.X},{screenPoint.Y}");
    }

    public void Release()
    {
        // Releasing a pointer that isn't held logs nothing, so a second release adds no event.
        if (!IsHeld)
        {
            return;
        }

        IsHeld = false;
        Events.Add("release");
    }

    public void MoveTo(Point screenPoint)
    {
        Events.Add($"move {screenPoint.X},{screenPoint.Y}");
    }
}
