/*
 * One-byte quality codes that start at 3: Draft is 3, Normal 4 and High 5.
 */
namespace Galnevia.Protocol.Session;

/// <summary>The print quality the sender asks for.</summary>
public enum PrintQuality : byte
{
    Draft = 3,
    Normal = 4,
    High = 5
}
