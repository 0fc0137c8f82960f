/*
 * Keeps interactive window resizing at the remote screen's width-to-height ratio and picks the
 * first client size. Constrain strips the border from the proposed rectangle, derives the axis not
 * being dragged, applies a minimum client size, and then moves only the dragged edges.
 * InitialClientSize shrinks the remote size to fit a share of the available area and never
 * enlarges it.
 */
using System;
using System.Drawing;
using Galnevia.Client.Native;

namespace Galnevia.Client.Rendering;

/// <summary>Preserves the remote frame dimensions through interactive window resizing.</summary>
internal static class AspectResize
{
    /// <summary>
    /// These match the WMSZ_ edge codes that WM_SIZING passes.
    /// </summary>
    public const int Left = 1;
    public const int Right = 2;
    public const int Top = 3;
    public const int TopLeft = 4;
    public const int TopRight = 5;
    public const int Bottom = 6;
    public const int BottomLeft = 7;
    public const int BottomRight = 8;

    /// <summary>Returns the constrained window rectangle for one WM_SIZING edge.</summary>
    public static NativeMethods.RECT Constrain(
        NativeMethods.RECT proposed,
        int edge,
        Size nonClient,
        Size remote,
        Size minClient)
    {
        // A non-positive remote size leaves the proposal unchanged.
        if (remote.Width <= 0 || remote.Height <= 0) return proposed;
        var ratio = (double)remote.Width / remote.Height;
        var width = Math.Max(1, proposed.Right - proposed.Left - nonClient.Width);
        var height = Math.Max(1, proposed.Bottom - proposed.Top - nonClient.Height);
        switch (edge)
        {
            case Left:
            case Right:
                // With a 1920x1080 remote, a client 960 wide becomes 540 high.
                height = (int)Math.Round(width / ratio);
                break;
            case Top:
            case Bottom:
                width = (int)Math.Round(height * ratio);
                break;
            default:
                // Follow the dominant axis for diagonal edges.
                var heightForWidth = (int)Math.Round(width / ratio);
                // A diagonal drag keeps the larger of the two candidate sizes.
                if (heightForWidth >= height) height = heightForWidth;
                else width = (int)Math.Round(height * ratio);
                break;
        }
        if (width < minClient.Width) { width = minClient.Width; height = (int)Math.Round(width / ratio); }
        // The height clamp runs second, so it wins when both clamps apply.
        if (height < minClient.Height) { height = minClient.Height; width = (int)Math.Round(height * ratio); }
        var w = width + nonClient.Width;
        var h = height + nonClient.Height;
        var rect = proposed;
        // Left-side drags keep Right fixed and top-side drags keep Bottom fixed; otherwise Left
        // and Top stay put.
        if (edge is Left or TopLeft or BottomLeft) rect.Left = proposed.Right - w;
        else rect.Right = proposed.Left + w;
        if (edge is Top or TopLeft or TopRight) rect.Top = proposed.Bottom - h;
        else rect.Bottom = proposed.Top + h;
        return rect;
    }

    /// <summary>Opens at the established remote scale whenever the 80% monitor share permits.</summary>
    public static Size InitialClientSize(Size remote, Size available, double share = 0.80)
    {
        // Invalid input gives at least 320x180.
        if (remote.Width <= 0 || remote.Height <= 0 || available.Width <= 0 || available.Height <= 0)
            return new Size(Math.Max(remote.Width, 320), Math.Max(remote.Height, 180));
        // A 1920x1080 remote with 1920x1080 available gives a scale of 0.8 and a size of 1536x864.
        var scale = Math.Min(1, Math.Min(
            available.Width * share / remote.Width,
            available.Height * share / remote.Height));
        return new Size(
            Math.Max(1, (int)Math.Round(remote.Width * scale)),
            Math.Max(1, (int)Math.Round(remote.Height * scale)));
    }
}
