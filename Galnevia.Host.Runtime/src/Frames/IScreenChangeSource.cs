/*
 * Reports an optional count of screen changes and whether capture is currently failing.
 */
namespace Galnevia.Host.Runtime.Frames;

public interface IScreenChangeSource
{
    ScreenChangeCount? ScreenChanges { get; }

    bool CaptureFailing { get; }
}
