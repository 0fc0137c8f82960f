namespace Galnevia.Host.Runtime.Frames;

/// <summary>
/// A count of screen changes together with the counter object that produced it.
/// </summary>
public readonly record struct ScreenChangeCount(long Count, object Counter);
