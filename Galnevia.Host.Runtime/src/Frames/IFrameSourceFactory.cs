/*
 * Builds a frame source for a given monitor and virtual display.
 */
using Galnevia.Host.Core;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Frames;

public interface IFrameSourceFactory
{
    IFrameSource Create(MonitorDescriptor monitor, VirtualDisplay display);
}
