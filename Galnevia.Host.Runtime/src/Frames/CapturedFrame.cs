/*
 * Defines a captured frame, which pairs a VideoFrame with whether it differs from the previous
 * frame, and the exception a frame source raises when it cannot go on.
 */
using Galnevia.Media;
using System;

namespace Galnevia.Host.Runtime.Frames;

/// <summary>A frame from a <see cref="FrameSource"/>.</summary>
/// <param name="Frame">The frame's picture.</param>
/// <param name="Changed">Whether it differs from the one before it on this source.</param>
public readonly record struct CapturedFrame(VideoFrame Frame, bool Changed);

/// <summary>A <see cref="FrameSource"/> that cannot go on — its message.</summary>
public sealed class FrameSourceException : Exception
{
    public FrameSourceException(string message, Exception? innerException = null) : base(message, innerException) { }
}
