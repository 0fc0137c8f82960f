/*
 * Adapts the jitter buffer's whole-frame Pull to reads of any length by keeping one frame in
 * _frame and handing it out across calls. Read pulls a new frame only after the previous one has
 * been fully delivered, so a frame can be split over several reads and one read can span several
 * frames. _offset and _available carry the cursor from one call to the next, and LastKind records
 * what the latest Pull returned.
 */
namespace Galnevia.Audio.Playout;

/// <summary>
/// Exposes an <see cref="AudioJitterBuffer" /> as a block-oriented PCM source for the speaker playout.
/// </summary>
/// <remarks>
/// The jitter buffer pulls whole frames while an audio device asks for blocks of arbitrary size, so this
/// adapter buffers one frame and hands out its remainder on the following call.
/// </remarks>
public sealed class PlayoutReader : IPcmSource
{
    private readonly AudioJitterBuffer _buffer;
    private readonly short[] _frame;
    private readonly int _channels;

    /// <summary>
    /// Initialises a new instance of the <see cref="PlayoutReader" /> class.
    /// </summary>
    /// <param name="buffer">The jitter buffer to play.</param>
    /// <exception cref="ArgumentNullException"><paramref name="buffer" /> is <see langword="null" />.</exception>
    public PlayoutReader(AudioJitterBuffer buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);

        _buffer = buffer;
        // The scratch frame has exactly FrameSamples slots, and every Pull refills the whole
        // array.
        _frame = new short[buffer.Profile.FrameSamples];
        _channels = buffer.Profile.Format.Channels;
    }

    /// <summary>Gets the jitter buffer being played.</summary>
    public AudioJitterBuffer Buffer => _buffer;

    /// <inheritdoc />
    public PcmFormat Format => _buffer.Profile.Format;

    private int _offset;
    private int _available;

    /// <inheritdoc />
    /// <remarks>Not thread-safe.</remarks>
    public void Read(Span<short> samples)
    {
        // With 2 channels a 5-sample request throws; an empty span passes, and the loop below then
        // never pulls.
        if (samples.Length % _channels != 0)
        {
            throw new ArgumentException("The length must be a multiple of the channel count.", nameof(samples));
        }

        while (!samples.IsEmpty)
        {
            if (_available == 0)
            {
                // LastKind is overwritten on every pull, so after a read that spans two frames it
                // reports only the later one; a read served entirely from leftovers leaves it
                // unchanged.
                LastKind = _buffer.Pull((Span<short>)_frame);
                _offset = 0;
                _available = _frame.Length;
            }

            // With a 960-sample frame and 256-sample reads, the first read pulls and copies 256,
            // leaving 704; the fourth read copies the last 192, then pulls a fresh frame for the
            // remaining 64.
            int copy = Math.Min(samples.Length, _available);
            _frame.AsSpan(_offset, copy).CopyTo(samples);
            _offset += copy;
            _available -= copy;
            samples = samples.Slice(copy);
        }
    }

    /// <summary>Gets the samples of the current frame that have not been delivered yet.</summary>
    public int LeftoverSamples => _available;

    /// <summary>
    /// Gets how the most recently read frame was produced.
    /// </summary>
    public PlayoutFrameKind LastKind
    {
        get;
        private set;
    }
}
