/*
 * One-byte pointer shape kinds, from None at 0 to MaskedColor at 3.
 */
namespace Galnevia.Protocol.Session;

public enum PointerShapeKind : byte
{
    None = 0,
    Color = 1,
    Monochrome = 2,
    MaskedColor = 3,
}
