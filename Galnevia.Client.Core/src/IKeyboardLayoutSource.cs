/*
 * Gives the current keyboard layout snapshot and raises Changed with each new one.
 */
namespace Galnevia.Client.Core;

public interface IKeyboardLayoutSource
{
    KeyboardLayoutSnapshot Snapshot { get; }
    event Action<KeyboardLayoutSnapshot>? Changed;
}
