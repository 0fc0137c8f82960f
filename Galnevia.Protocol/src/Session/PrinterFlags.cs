/*
 * A 16-bit set of printer abilities; a colour printer that prints two-sided along the long edge is
 * 0x0003.
 */
namespace Galnevia.Protocol.Session;

/// <summary>What a printer supports.</summary>
[Flags]
public enum PrinterFlags : ushort
{
    None = 0,
    Colour = 0b0000_0000_0000_0001,
    TwoSidedLongEdge = 0b0000_0000_0000_0010,
    TwoSidedShortEdge = 0b0000_0000_0000_0100,
    Collate = 0b0000_0000_0000_1000
}
