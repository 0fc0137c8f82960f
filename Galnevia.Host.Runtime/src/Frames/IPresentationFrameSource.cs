/*
 * Frame source that may expose a presentation snapshot; the property is nullable.
 */
namespace Galnevia.Host.Runtime.Frames;

public interface IPresentationFrameSource
{
    PresentationSourceSnapshot? Presentation { get; }
}
