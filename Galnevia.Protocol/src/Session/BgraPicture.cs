namespace Galnevia.Protocol.Session;

/// <summary>
/// An uncompressed picture, top row first.
/// </summary>
/// <param name="Width">The width in pixels.</param>
/// <param name="Height">The height in pixels, a positive number whatever the file says.</param>
/// <param name="Bgra">Thirty-two bits a pixel, blue first, the left of the top row first.</param>
public readonly record struct BgraPicture(int Width, int Height, byte[] Bgra);
