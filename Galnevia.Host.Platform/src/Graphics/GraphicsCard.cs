/*
 * Holds one adapter's enumeration index, name, vendor id, LUID and software flag.
 */
namespace Galnevia.Host.Platform.Graphics;

public sealed record GraphicsCard(int Index, string Name, uint VendorId, long Luid, bool Software);
