/*
 * Stand-in for the Vortice.MediaFoundation package: IMFSourceReader and IMFSourceReaderEx, which
 * read samples off a media source stream by stream. A reader here is over a source with no
 * streams (there is no camera), so every call that names a stream fails with
 * MF_E_INVALIDSTREAMNUMBER, and with MF_E_SHUTDOWN once the source is shut down; deselecting all
 * streams of none succeeds.
 */
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// Reads what a media source produces.
/// </summary>
public class IMFSourceReader : ComObject
{
    /// <summary><c>MF_SOURCE_READER_ALL_STREAMS</c>.</summary>
    private const int AllStreams = unchecked((int)0xFFFFFFFE);

    private readonly IMFMediaSource _source;

    internal IMFSourceReader(IMFMediaSource source)
    {
        _source = source;
    }

    /// <summary>The media type at <paramref name="mediaTypeIndex"/> among those the stream can produce.</summary>
    /// <exception cref="SharpGenException">The stream does not exist.</exception>
    public IMFMediaType GetNativeMediaType(int streamIndex, int mediaTypeIndex) =>
        throw NoStream(streamIndex);

    /// <summary>The media type the stream is set to produce.</summary>
    /// <exception cref="SharpGenException">The stream does not exist.</exception>
    public IMFMediaType GetCurrentMediaType(int streamIndex) => throw NoStream(streamIndex);

    /// <summary>Sets the media type the stream is to produce.</summary>
    /// <exception cref="SharpGenException">The stream does not exist.</exception>
    public void SetCurrentMediaType(int streamIndex, IMFMediaType mediaType) => throw NoStream(streamIndex);

    /// <summary>Selects or deselects a stream, or all of them.</summary>
    /// <exception cref="SharpGenException">The stream does not exist.</exception>
    public void SetStreamSelection(int streamIndex, bool selected)
    {
        // A source without streams has all of its streams deselected already.
        if (streamIndex != AllStreams || _source.IsShutDown)
            throw NoStream(streamIndex);
    }

    /// <summary>Waits for the next sample of the stream.</summary>
    /// <exception cref="SharpGenException">The stream does not exist.</exception>
    public IMFSample? ReadSample(int streamIndex, SourceReaderControlFlag controlFlags, out int actualStreamIndex, out SourceReaderFlag streamFlags, out long timestamp) =>
        throw NoStream(streamIndex);

    /// <inheritdoc cref="IMFAttributes.QueryInterfaceOrNull{T}"/>
    public override T QueryInterfaceOrNull<T>() => (this as T)!;

    /// <summary>
    /// Why a call on a stream fails: the source has none, or is shut down.
    /// </summary>
    private protected Result StreamFailure() => _source.IsShutDown
        ? MediaFoundationResults.Shutdown
        : MediaFoundationResults.InvalidStreamNumber;

    private SharpGenException NoStream(int streamIndex) =>
        MediaFoundationResults.Failure(StreamFailure(), $"The media source has no stream 0x{streamIndex:X8}.");
}

/// <summary>
/// A source reader that can also set the type the device itself produces.
/// </summary>
public class IMFSourceReaderEx : IMFSourceReader
{
    internal IMFSourceReaderEx(IMFMediaSource source)
        : base(source)
    {
    }

    /// <summary>Sets the type the device produces on the stream.</summary>
    /// <returns>The failure, as the stream does not exist.</returns>
    public Result SetNativeMediaType(int streamIndex, IMFMediaType mediaType, out SourceReaderFlag streamFlags)
    {
        streamFlags = SourceReaderFlag.None;
        return StreamFailure();
    }
}
