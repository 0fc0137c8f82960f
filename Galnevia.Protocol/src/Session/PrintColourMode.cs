/*
 * One-byte colour modes numbered from 1, so the value 0 names neither mode.
 */
namespace Galnevia.Protocol.Session;

/// <summary>Whether a document prints in colour or in black and white.</summary>
public enum PrintColourMode : byte
{
    Colour = 1,
    Monochrome = 2
}
