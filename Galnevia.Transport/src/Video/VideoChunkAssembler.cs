using Galnevia.Protocol.Session;

namespace Galnevia.Transport.Video;

/// <summary>
/// The result of offering one chunk to the video chunk assembler.
/// </summary>
public enum VideoChunkResult
{
    /// <summary>The chunk was accepted; its frame is not yet complete.</summary>
    Accepted,
    /// <summary>The chunk completed its frame; the handler received it.</summary>
    FrameCompleted,
    /// <summary>An identical copy of a pending chunk; harmless.</summary>
    Duplicate,
    /// <summary>It arrived after another completed its frame.</summary>
    Late,
    /// <summary>The chunk was too short to parse.</summary>
    Malformed,
    /// <summary>The chunk contradicted what was already known of its frame.</summary>
    Rejected,
}

/// <summary>
/// Receives one chunk message without copying it. Do not retain it past the call.
/// </summary>
public delegate void VideoChunkSink(ReadOnlySpan<byte> chunkMessage);

/// <summary>
/// Receives one chunk message, plus caller state, without copying it. Do not retain it past the call.
/// </summary>
public delegate void VideoChunkSink<in TState>(TState state, ReadOnlySpan<byte> chunkMessage);

/// <summary>
/// Receives a completed video frame.
/// </summary>
public delegate void VideoFrameHandler(VideoFrame frame);
