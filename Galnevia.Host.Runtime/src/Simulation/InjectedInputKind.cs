/*
 * Kinds of injected input, covering keys, pointer moves, buttons, wheel, text and release-all.
 */
namespace Galnevia.Host.Runtime.Simulation;

public enum InjectedInputKind
{
    Key = 0,
    PointerAbsolute = 1,
    PointerRelative = 2,
    Button = 3,
    Wheel = 4,
    ReleaseAll = 5,
    Text = 6,
}
