/*
 * One-byte orientation codes: Portrait is 1 and Landscape is 2.
 */
namespace Galnevia.Protocol.Session;

/// <summary>Whether the document is portrait or landscape.</summary>
public enum PrintOrientation : byte
{
    Portrait = 1,
    Landscape = 2
}
