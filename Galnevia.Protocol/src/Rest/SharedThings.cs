/*
 * Lowercase names, from sound to clipboard, for the five things a host can share.
 */
namespace Galnevia.Protocol.Rest;

/// <summary>What a host can share with a client.</summary>
public static class SharedThings
{
    public const string Sound = "sound";
    public const string Microphone = "microphone";
    public const string Camera = "camera";
    public const string Printers = "printers";
    public const string Clipboard = "clipboard";
}
