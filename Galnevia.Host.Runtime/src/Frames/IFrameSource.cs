/*
 * Disposable capture source with a pixel size, whose frame wait may return null.
 */
using System;

namespace Galnevia.Host.Runtime.Frames;

public interface IFrameSource : IDisposable
{
    int Width { get; }

    int Height { get; }

    CapturedFrame? WaitForFrame(TimeSpan timeout);
}
