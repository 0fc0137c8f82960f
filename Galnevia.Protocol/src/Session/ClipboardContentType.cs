/*
 * One-byte clipboard formats numbered from 1, so a default value of 0 names no format.
 */
namespace Galnevia.Protocol.Session;

public enum ClipboardContentType : byte
{
    /// <summary>UTF-8 text.</summary>
    Text = 1,

    Image = 2
}
