/*
 * Writes the session's system sound of a diagnostic recording as a 16-bit 48 kHz stereo wave
 * file. Each 20 ms frame is placed by the time it was observed, measured from the recording's
 * clock origin: a frame that comes more than a frame's length after the sound already written is
 * preceded by silence up to its place, and a frame that repeats an earlier sequence number or
 * would run past the recording's duration is not written. The header is written with zero sizes
 * first; Complete pads the end with silence and fills them in, so it must run before Dispose.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Galnevia.Media.Diagnostics;

/// <summary>Writes the recorded system sound as a wave file on the recording's timeline.</summary>
internal sealed class DiagnosticWaveWriter : IDisposable
{
    private const int SampleRate = 48000;
    private const int Channels = 2;
    private const int FrameSamplesPerChannel = 960;
    private const int HeaderBytes = 44;

    private readonly Stream _stream;
    private readonly long _clockOriginMicros;
    private readonly long _limitSamples;
    /// <summary>Samples per channel written so far, silence included.</summary>
    private long _samples;
    private uint? _lastSequence;
    private bool _disposed;

    public DiagnosticWaveWriter(Stream stream, long clockOriginMicros, TimeSpan duration)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanWrite || !stream.CanSeek)
            throw new ArgumentException("A writable seekable stream is required.", nameof(stream));
        _stream = stream;
        _clockOriginMicros = clockOriginMicros;
        _limitSamples = duration.Ticks / TimeSpan.TicksPerMicrosecond * SampleRate / 1_000_000;
        _stream.Write(Header(0));
    }

    /// <summary>Frames written.</summary>
    public long Frames { get; private set; }

    /// <summary>Silence inserted for frames that did not come, in samples per channel.</summary>
    public long SilenceSamplesPerChannel { get; private set; }

    /// <summary>Writes one 20 ms frame of interleaved stereo at its place on the timeline; false when it is left out.</summary>
    public bool WriteFrame(uint sequence, long observedMicros, ReadOnlySpan<short> samples)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (samples.Length != FrameSamplesPerChannel * Channels)
            throw new ArgumentException("A frame is 20 ms of interleaved stereo.", nameof(samples));
        if (_lastSequence is { } last && sequence <= last)
            return false;
        // The frame ends where it was observed; it started one frame earlier.
        var place = Math.Max(0, (observedMicros - _clockOriginMicros) * SampleRate / 1_000_000 - FrameSamplesPerChannel);
        var gap = place - _samples;
        if (gap <= FrameSamplesPerChannel)
            gap = 0;
        if (_samples + gap + FrameSamplesPerChannel > _limitSamples)
            return false;
        if (gap > 0)
        {
            WriteSilence(gap);
            SilenceSamplesPerChannel += gap;
        }
        var bytes = MemoryMarshal.AsBytes(samples);
        if (!BitConverter.IsLittleEndian)
        {
            var swapped = new short[samples.Length];
            BinaryPrimitives.ReverseEndianness(samples, swapped);
            bytes = MemoryMarshal.AsBytes(swapped.AsSpan());
        }
        _stream.Write(bytes);
        _samples += FrameSamplesPerChannel;
        _lastSequence = sequence;
        Frames++;
        return true;
    }

    /// <summary>Pads the sound with silence to the recording's duration and fills in the header's sizes.</summary>
    public void Complete(long durationMicros)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var tail = Math.Min(durationMicros * SampleRate / 1_000_000, _limitSamples) - _samples;
        if (tail > 0)
        {
            WriteSilence(tail);
            SilenceSamplesPerChannel += tail;
        }
        var end = _stream.Position;
        _stream.Position = 0;
        _stream.Write(Header(checked((int)(_samples * Channels * sizeof(short)))));
        _stream.Position = end;
        _stream.Flush();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _stream.Dispose();
    }

    private void WriteSilence(long samplesPerChannel)
    {
        Span<byte> zeros = stackalloc byte[FrameSamplesPerChannel * Channels * sizeof(short)];
        zeros.Clear();
        var bytes = samplesPerChannel * Channels * sizeof(short);
        while (bytes > 0)
        {
            var part = (int)Math.Min(bytes, zeros.Length);
            _stream.Write(zeros[..part]);
            bytes -= part;
        }
        _samples += samplesPerChannel;
    }

    /// <summary>The 44-byte RIFF header of a PCM wave with <paramref name="dataBytes"/> of samples.</summary>
    private static byte[] Header(int dataBytes)
    {
        var header = new byte[HeaderBytes];
        var span = header.AsSpan();
        "RIFF"u8.CopyTo(span);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], 36 + dataBytes);
        "WAVE"u8.CopyTo(span[8..]);
        "fmt "u8.CopyTo(span[12..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], Channels);
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], SampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], SampleRate * Channels * sizeof(short));
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], Channels * sizeof(short));
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16);
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], dataBytes);
        return header;
    }
}
