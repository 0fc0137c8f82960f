using Galnevia.Protocol;

namespace Galnevia.Host.Runtime;

/// <summary>
/// Transport, der in der Lage ist, kodierte Video-Chunks an einen Gast zu senden.
/// </summary>
public interface IVideoChunkSink
{
    /// <summary>
    /// Sendet einen Video-Chunk an den Gast. Liefert <c>true</c> bei Erfolg,
    /// sonst <c>false</c>.
    /// </summary>
    bool SendVideoChunk(SessionId sessionId, ReadOnlySpan<byte> chunkMessage);

    /// <summary>
    /// Ob der Videokanal für die Session gerade für Sendungen offen
    /// ist. Standard ist <c>true</c>.
    /// </summary>
    public bool IsVideoOpen(SessionId sessionId) => true;
}
