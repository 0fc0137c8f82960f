/*
 * Frame source that can toggle pointer drawing and hand out pointer shapes through a Try call.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Frames;

public interface IPointerAwareFrameSource : IFrameSource
{
    bool DrawPointer { get; set; }

    bool TryTakePointerShape(out PointerShapeMessage shape);
}
