/*
 * Holds what one physical key produces in four shift states, where 0 means no output and 1 means a
 * dead key.
 */
namespace Galnevia.Protocol.Session;

/// <summary>Outputs of one physical key for the base, shift, caps and shift+caps states.</summary>
public readonly record struct KeyboardLayoutKey(byte Usage, ushort Base, ushort Shift, ushort Caps, ushort ShiftCaps)
{
    public const ushort None = 0;
    public const ushort Dead = 1;
}
