namespace Galnevia.Media;

/// <summary>One access unit: its timestamp, whether it is independently decodable, a new size if any, and its bytes.</summary>
public sealed record StreamDumpRecord(
    long TimestampMicros,
    bool IsKeyframe,
    int NewWidth,
    int NewHeight,
    byte[] Data)
{
    /// <summary>Whether the source desktop size changed when this frame was encoded.</summary>
    public bool ChangesSize => NewWidth != 0;
}
