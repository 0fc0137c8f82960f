/*
 * Keeps captured interleaved samples in a fixed ring buffer sized in whole frames and hands them
 * out one frame at a time under a single lock. A capture thread can therefore write while another
 * thread reads. When a write does not fit, MakeRoom drops the oldest whole frames, counts them and
 * raises the gap flag. The next frame read carries that flag to the caller, which passes it on to
 * the encoder.
 */
namespace Galnevia.Audio.Capture;

/// <summary>
/// Buffers pushed PCM and hands it back as frames of the profile, dropping the oldest audio when
/// its capacity is exceeded and reporting the gap.
/// </summary>
public sealed class PcmFrameCutter : IPcmSink
{
    private readonly object _gate = new();
    private readonly short[] _ring;
    private readonly int _frameSamples;
    private readonly int _channels;
    /// <summary>
    /// _head is the index of the oldest sample and _count is the number of buffered samples, which
    /// may end in a partial frame. _head only ever moves by whole frames, so it stays on a frame
    /// boundary.
    /// </summary>
    private int _head;
    private int _count;
    private bool _gapBefore;
    private long _framesDropped;

    public PcmFrameCutter(AudioStreamProfile profile, int capacityFrames = 16)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentOutOfRangeException.ThrowIfLessThan(capacityFrames, 1);
        profile.Validate();

        _frameSamples = profile.FrameSamples;
        _channels = profile.Format.Channels;
        _ring = new short[capacityFrames * _frameSamples];
        Format = profile.Format;
    }

    public PcmFormat Format { get; }

    /// <summary>
    /// How many whole frames <see cref="TryReadFrame"/> would return right now.
    /// </summary>
    public int FramesAvailable
    {
        get
        {
            lock (_gate)
            {
                return _count / _frameSamples;
            }
        }
    }

    /// <summary>
    /// Frames overwritten before they were read, since the cutter was created.
    /// </summary>
    public long FramesDropped
    {
        get
        {
            lock (_gate)
            {
                return _framesDropped;
            }
        }
    }

    /// <summary>
    /// Appends interleaved samples. When the buffer is full the oldest audio is overwritten and
    /// reported as a gap, because playing it back late is worse than a hole.
    /// </summary>
    public void Write(ReadOnlySpan<short> samples)
    {
        if (samples.Length % _channels != 0)
            throw new ArgumentException("The length must be a multiple of the channel count.", nameof(samples));

        lock (_gate)
        {
            int free = _ring.Length - _count;
            // Example with 960-sample frames and a 15360-sample ring: 15000 buffered and 1000
            // written leaves 360 free, so 640 more are needed. One whole frame is dropped, which
            // leaves room for 1320.
            if (samples.Length > free)
                MakeRoom(samples.Length - free);

            // A push bigger than the whole buffer can only keep its most recent part.
            if (samples.Length > _ring.Length)
                samples = samples[^_ring.Length..];

            // The write starts after the newest sample and wraps to the start of the ring. When it
            // does not wrap, the second copy is empty.
            int tail = (_head + _count) % _ring.Length;
            int first = Math.Min(samples.Length, _ring.Length - tail);
            samples[..first].CopyTo(_ring.AsSpan(tail));
            samples[first..].CopyTo(_ring);
            _count += samples.Length;
        }
    }

    /// <summary>
    /// Returns the next frame when a whole one is buffered. <paramref name="gapBefore"/> tells
    /// the encoder that the audio overwritten before this frame existed is gone.
    /// </summary>
    public bool TryReadFrame(Span<short> frame, out bool gapBefore)
    {
        if (frame.Length != _frameSamples)
            throw new ArgumentException($"A frame is {_frameSamples} samples.", nameof(frame));

        lock (_gate)
        {
            if (_count < _frameSamples)
            {
                gapBefore = false;
                return false;
            }

            int first = Math.Min(_frameSamples, _ring.Length - _head);
            _ring.AsSpan(_head, first).CopyTo(frame);
            _ring.AsSpan(0, _frameSamples - first).CopyTo(frame[first..]);
            _head = (_head + _frameSamples) % _ring.Length;
            _count -= _frameSamples;
            // The gap flag goes to the first frame read after a drop or Clear and is then cleared,
            // so it reaches exactly one frame.
            gapBefore = _gapBefore;
            _gapBefore = false;
            return true;
        }
    }

    /// <summary>
    /// Drops the whole buffer and marks the next frame as starting a gap.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            // A partial frame left in the buffer is discarded without being counted as dropped.
            _framesDropped += _count / _frameSamples;
            _head = 0;
            _count = 0;
            _gapBefore = true;
        }
    }

    private void MakeRoom(int samples)
    {
        int buffered = _count / _frameSamples;
        int framesToDrop = (samples + _frameSamples - 1) / _frameSamples;
        _gapBefore = true;
        if (framesToDrop <= buffered)
        {
            _head = (_head + framesToDrop * _frameSamples) % _ring.Length;
            _count -= framesToDrop * _frameSamples;
            _framesDropped += framesToDrop;
            return;
        }

        // When more must go than whole frames are buffered, everything is discarded, trailing
        // partial frame included, and only the whole frames are counted.
        _framesDropped += buffered;
        _head = 0;
        _count = 0;
    }
}
