/*
 * Generates a stereo 32-bit float sine of fixed length and level for NAudio to pull through Read.
 * Each frame carries the same sample on both channels, scaled by a raised-cosine ramp at each end.
 * Read returns 0 once all frames have been given out, which ends the stream.
 */
using NAudio.Wave;

namespace Galnevia.Host.Platform.Audio;

/// <summary>
/// A stereo sine at a fixed level, with a window at each end so that switching on and off
/// is a ramp and not a click.
/// </summary>
/// <remarks>
/// The level is the point: a tone that clips against the mixer rounds its own peaks and
/// puts the harmonics of its own generator over the measurement, and at the low levels the
/// check uses it also has to stay above the device's noise floor and the room.
/// </remarks>
internal sealed class ToneProvider : IWaveProvider
{
    private const int RampMilliseconds = 10;

    private readonly double _amplitude;
    private readonly double _step;
    private readonly long _totalFrames;
    private readonly long _rampFrames;
    private double _phase;
    private long _frame;

    public ToneProvider(double frequencyHz, double levelDbfs, TimeSpan duration, int sampleRate = 48_000)
    {
        if (frequencyHz <= 0 || frequencyHz >= sampleRate / 2d)
        {
            throw new ArgumentOutOfRangeException(nameof(frequencyHz), frequencyHz, "The frequency must be above 0 and below half the sample rate.");
        }
        if (levelDbfs > 0)
        {
            throw new ArgumentOutOfRangeException(nameof(levelDbfs), levelDbfs, "The level must not be above full scale.");
        }
        if (duration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(duration), duration, "The tone must last some time.");
        }

        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
        // Converts dBFS to a linear factor: -60 dBFS gives 10^-3 = 0.001 of full scale.
        _amplitude = Math.Pow(10, levelDbfs / 20);
        _step = 2 * Math.PI * frequencyHz / sampleRate;
        _totalFrames = (long)(duration.TotalSeconds * sampleRate);
        // At 48000 Hz the ramp is 480 frames, but never more than half the tone, so the two ramps
        // cannot overlap.
        _rampFrames = Math.Min((long)sampleRate * RampMilliseconds / 1000, _totalFrames / 2);
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>How much of the tone is left to give away.</summary>
    public long FramesLeft => _totalFrames - _frame;

    public int Read(Span<byte> buffer)
    {
        var data = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(buffer);
        // Whole frames only, and never past the end; a byte count that is not a multiple of 8
        // leaves its last bytes untouched.
        int frames = (int)Math.Min(data.Length / 2, _totalFrames - _frame);

        for (int i = 0; i < frames; i++)
        {
            float sample = (float)(_amplitude * Fade(_frame + i) * Math.Sin(_phase));
            _phase += _step;
            // Wrapping keeps the phase small, so Math.Sin stays precise over long tones.
            if (_phase >= 2 * Math.PI)
            {
                _phase -= 2 * Math.PI;
            }
            data[2 * i] = sample;
            data[2 * i + 1] = sample;
        }

        _frame += frames;
        return frames * WaveFormat.BlockAlign;
    }

    /// <summary>One window at the start, one at the end, and full in between.</summary>
    private double Fade(long frame)
    {
        long fromEnd = _totalFrames - 1 - frame;
        long edge = Math.Min(frame, fromEnd);
        if (edge < _rampFrames)
        {
            // Sampled at frame centres (edge + 0.5), so frame 0 is just above zero and frame
            // _rampFrames - 1 just below one, and the end mirrors the start.
            return 0.5 - 0.5 * Math.Cos(Math.PI * (edge + 0.5) / _rampFrames);
        }
        return 1;
    }
}
