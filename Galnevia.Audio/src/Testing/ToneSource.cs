/*
 * Wraps a ToneGenerator as an IPcmSource, so a path with no microphone can read a known tone.
 */
namespace Galnevia.Audio.Testing;

/// <summary>
/// The endless tone, as a source, for where there is no microphone.
/// </summary>
public sealed class ToneSource : IPcmSource
{
	readonly int _frameSamples;

	public ToneSource(AudioStreamProfile profile, double frequencyHz, double levelDbfs = -20)
	{
		ArgumentNullException.ThrowIfNull(profile);
		profile.Validate();

		_frameSamples = profile.FrameSamples;
		Generator = new ToneGenerator(profile.Format, frequencyHz, levelDbfs);
	}

	public ToneGenerator Generator { get; }

	public PcmFormat Format => Generator.Format;
	public long FramesRead { get; private set; }

	public void ReadFrame(Span<short> frame)
	{
		if (frame.Length != _frameSamples)
			throw new ArgumentException($"A frame is {_frameSamples} samples.", nameof(frame));

		Generator.Fill(frame);
		FramesRead++;
	}

	/// <summary>
	/// Read draws from the same generator as ReadFrame, so both continue one tone. It checks only
	/// that the length is a multiple of the channel count, not the frame size, and does not count
	/// FramesRead.
	/// </summary>
	public void Read(Span<short> samples) => Generator.Fill(samples);
}
