/*
 * Frame source that can prepare I420 output at a requested size and yield prepared frames, which
 * may be null.
 */
using System;

namespace Galnevia.Host.Runtime.Frames;

public interface IPreparedI420FrameSource : IFrameSource
{
    bool TryPrepareI420(int width, int height);

    PreparedI420Frame? WaitForPreparedFrame(TimeSpan timeout, bool repeat);
}
