/*
 * Reads one HTTP request body from the connection as a stream, using either a known Content-Length
 * or chunked transfer coding. A small state machine moves through the chunk header, the data, the
 * line end after the data, and the trailer lines. Only the data phases hand bytes to the caller;
 * every other phase loops within the same call. A chunked body is refused as soon as one chunk
 * exceeds the chunk limit or the data total would pass the body limit.
 */
using System.Net;

namespace Galnevia.Ipp.Http;

/// <summary>
/// The body of one request, length- or chunk-framed, read against the size bound and never past
/// the body end.
/// </summary>
/// <remarks>
/// Returning 0 is end of body. The first read runs the deferred callback given at construction
/// (such as a <c>100 Continue</c>) exactly once, before any body byte is read.
/// </remarks>
internal sealed class HttpBodyStream : Stream
{
    private const int MaxChunkLineLength = 1024;
    private const int MaxTrailerBytes = 8 * 1024;

    private readonly HttpConnection _connection;
    private readonly bool _lengthFramed;
    private readonly long _maxBytes;
    private readonly int _maxChunkBytes;
    private readonly TimeSpan _idleTimeout;
    private Func<CancellationToken, ValueTask>? _beforeFirstRead;

    private Phase _phase;
    private long _remaining;
    private long _total;
    private int _trailerBytes;

    public HttpBodyStream(
        HttpConnection connection, long contentLength, long maxBytes, int maxChunkBytes,
        TimeSpan idleTimeout, Func<CancellationToken, ValueTask>? beforeFirstRead)
    {
        _connection = connection;
        // A negative content length means chunked framing. A zero length starts in Done, so the
        // first read returns 0 without running the deferred callback.
        _lengthFramed = contentLength >= 0;
        _maxBytes = maxBytes;
        _maxChunkBytes = maxChunkBytes;
        _idleTimeout = idleTimeout;
        _beforeFirstRead = beforeFirstRead;
        _remaining = Math.Max(contentLength, 0);
        _phase = !_lengthFramed ? Phase.ChunkHeader : contentLength == 0 ? Phase.Done : Phase.Length;
    }

    public bool IsComplete => _phase == Phase.Done;

    /// <summary>
    /// Whether the rest of this body may be read and discarded.
    /// </summary>
    /// <remarks>
    /// A body whose deferred first-read callback has not run yet has not been released by the
    /// client, so it is not worth skipping; nor is a length-framed body with more than
    /// <paramref name="limit"/> bytes left.
    /// </remarks>
    public bool IsWorthSkipping(int limit) =>
        _phase == Phase.Done || _beforeFirstRead is null && (!_lengthFramed || _remaining <= limit);

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // An empty buffer returns 0 without running the callback, so the callback waits for a read
        // that can actually take bytes.
        if (buffer.IsEmpty || _phase == Phase.Done)
        {
            return 0;
        }

        var deferred = _beforeFirstRead;
        if (deferred is not null)
        {
            // The field is cleared before awaiting, so the callback never runs twice, even if it
            // throws.
            _beforeFirstRead = null;
            await deferred(cancellationToken).ConfigureAwait(false);
        }

        while (true)
        {
            switch (_phase)
            {
                case Phase.Done:
                    return 0;

                case Phase.Length:
                case Phase.ChunkData:
                {
                    // A read never asks for more than is left in the body or the current chunk.
                    // For example, with Content-Length 10 and a 4-byte buffer, the reads return at
                    // most 4, 4 and 2, then 0.
                    var want = (int)Math.Min(buffer.Length, _remaining);
                    var read = await _connection
                        .ReadBodyBytesAsync(buffer[..want], _idleTimeout, cancellationToken)
                        .ConfigureAwait(false);
                    // If the connection ends before the announced bytes arrive, this throws rather
                    // than returning 0, which would read as a complete body.
                    if (read == 0)
                    {
                        throw new HttpDisconnectedException("The body ended before its announced length.");
                    }

                    _remaining -= read;
                    _total += read;
                    if (_remaining == 0)
                    {
                        // A drained chunk still owes its CRLF, so chunked data moves to ChunkEnd,
                        // while a length-framed body is finished.
                        _phase = _phase == Phase.Length ? Phase.Done : Phase.ChunkEnd;
                    }

                    return read;
                }

                case Phase.ChunkHeader:
                {
                    var line = await _connection
                        .ReadLineAsync(MaxChunkLineLength, _idleTimeout, cancellationToken)
                        .ConfigureAwait(false);
                    var size = ParseChunkSize(line);
                    if (size > _maxChunkBytes)
                    {
                        throw new HttpRefusalException((int)HttpStatusCode.RequestEntityTooLarge, "A chunk is too large.", closeConnection: false);
                    }

                    // Both limits are checked before any of the chunk's bytes are read, and _total
                    // counts data bytes only. With _maxBytes 1000 and 900 already read, a chunk of
                    // 0x100 = 256 bytes exceeds the 100 left and is refused with 413.
                    if (size > _maxBytes - _total)
                    {
                        throw new HttpRefusalException((int)HttpStatusCode.RequestEntityTooLarge, "The request body is too large.", closeConnection: false);
                    }

                    _remaining = size;
                    // A zero-size chunk is the last one and may be followed by trailer lines.
                    _phase = size == 0 ? Phase.Trailers : Phase.ChunkData;
                    break;
                }

                case Phase.ChunkEnd:
                {
                    var line = await _connection
                        .ReadLineAsync(0, _idleTimeout, cancellationToken)
                        .ConfigureAwait(false);
                    // The CRLF after chunk data must stand alone; anything else on that line is a
                    // bad request.
                    if (line.Length != 0)
                    {
                        throw new HttpRefusalException((int)HttpStatusCode.BadRequest, "A chunk is not followed by a line end.", closeConnection: false);
                    }

                    _phase = Phase.ChunkHeader;
                    break;
                }

                case Phase.Trailers:
                {
                    var line = await _connection
                        .ReadLineAsync(MaxChunkLineLength, _idleTimeout, cancellationToken)
                        .ConfigureAwait(false);
                    if (line.Length == 0)
                    {
                        _phase = Phase.Done;
                        return 0;
                    }

                    // Trailer fields are read and discarded. Each line counts against the 8 KiB
                    // bound together with its 2-byte CRLF, and the empty line ends the body.
                    _trailerBytes += line.Length + 2;
                    if (_trailerBytes > MaxTrailerBytes)
                    {
                        throw new HttpRefusalException((int)HttpStatusCode.BadRequest, "The trailer of the chunked body is too large.", closeConnection: false);
                    }

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Ignores chunk extensions after the semicolon and accepts 1 to 16 hex digits with no
    /// whitespace; for example, 1a;name=x gives 26.
    /// </summary>
    private static long ParseChunkSize(string line)
    {
        var semi = line.IndexOf(';');
        var token = semi < 0 ? line : line[..semi];
        if (token.Length is > 16 or 0)
        {
            throw new HttpRefusalException((int)HttpStatusCode.BadRequest, "The chunk size is invalid.", closeConnection: false);
        }

        long value = 0;
        foreach (var ch in token)
        {
            var digit = ch switch
            {
                >= '0' and <= '9' => ch - '0',
                >= 'a' and <= 'f' => ch - 'a' + 10,
                >= 'A' and <= 'F' => ch - 'A' + 10,
                _ => -1,
            };
            // This is checked before each shift. A value above long.MaxValue >> 4 would overflow
            // on the shift, so any size of 2^63 or more is refused and the result is never
            // negative.
            if (digit < 0 || value > long.MaxValue >> 4)
            {
                throw new HttpRefusalException((int)HttpStatusCode.BadRequest, "The chunk size is invalid.", closeConnection: false);
            }

            value = (value << 4) | (uint)digit;
        }

        return value;
    }

    /// <summary>
    /// Blocks the calling thread until the asynchronous read completes.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count), CancellationToken.None).AsTask().GetAwaiter().GetResult();

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Flush()
    {
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    private enum Phase
    {
        Length,
        ChunkHeader,
        ChunkData,
        ChunkEnd,
        Trailers,
        Done,
    }
}
