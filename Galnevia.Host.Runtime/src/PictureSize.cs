/*
 * The size of the picture a stream announced to its client.
 */
namespace Galnevia.Host.Runtime;

/// <summary>A picture's width and height in pixels.</summary>
internal readonly record struct PictureSize(int Width, int Height);
