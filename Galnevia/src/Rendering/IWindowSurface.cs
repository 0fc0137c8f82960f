/*
 * Drawing goes to Target, and WaitForFrame holds back the next frame. EndDraw reports whether the
 * frame was presented, occluded or lost. Resize and the vertical-blank switch affect how frames
 * are presented.
 */
using System.Drawing;

namespace Galnevia.Client.Rendering;

/// <summary>
/// One window's picture, drawn with Direct2D.
/// </summary>
internal interface IWindowSurface : IDisposable
{
    Vortice.Direct2D1.ID2D1RenderTarget Target { get; }
    GraphicsInstance Graphics { get; }

    /// <summary>
    /// Whether presentation waits for the vertical blank. Off, the rate of the pictures is not
    /// capped by the display, at the cost of occasional visible tearing.
    /// </summary>
    bool WaitForVerticalBlank { get; set; }

    void Resize(Size size);

    /// <summary>
    /// Waits until the next frame may be drawn.
    /// </summary>
    void WaitForFrame();

    DrawEnd EndDraw();
}

internal enum DrawEnd { Presented, Occluded, Lost }
