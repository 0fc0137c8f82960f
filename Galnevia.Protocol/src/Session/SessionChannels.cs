/*
 * Maps each session message type to the channel number it travels on. Count is one past the
 * highest channel, so the valid channels are 0 to 5.
 */
namespace Galnevia.Protocol.Session;

/// <summary>The wire-level channel number carried by <c>channel_open</c> and <c>channel_close</c>.</summary>
public static class SessionChannels
{
    public const byte Control = 0;
    public const byte Pointer = 1;
    public const byte Video = 2;
    public const byte Bulk = 3;
    public const byte Tunnel = 4;
    public const byte Clipboard = 5;
    public const byte Count = 6;

    /// <summary>
    /// Audio packets share the video channel. Any type not listed, including values added to the
    /// enum later, falls through to Control.
    /// </summary>
    public static byte For(SessionMessageType type) => type switch
    {
        SessionMessageType.PointerAbs or SessionMessageType.PointerRel or SessionMessageType.PointerPosition or SessionMessageType.PointerRelEpoch => Pointer,
        SessionMessageType.VideoChunk or SessionMessageType.AudioPacket or SessionMessageType.VideoParity or SessionMessageType.StreamAlive => Video,
        SessionMessageType.PrintJobBegin or SessionMessageType.PrintJobData or SessionMessageType.PrintJobEnd => Bulk,
        SessionMessageType.TunnelData => Tunnel,
        SessionMessageType.ClipboardData => Clipboard,
        _ => Control,
    };
}
