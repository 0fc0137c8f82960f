namespace Galnevia.Audio.Codec;

/// <summary>Signals an unrecoverable codec failure to the stage's fault handler.</summary>
public sealed class AudioCodecException : Exception
{
    /// <summary>
    /// Initialises a new instance of the <see cref="AudioCodecException" /> class.
    /// </summary>
    /// <param name="message">The message that describes the failure.</param>
    public AudioCodecException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Initialises a new instance of the <see cref="AudioCodecException" /> class.
    /// </summary>
    /// <param name="message">The message that describes the failure.</param>
    /// <param name="innerException">The exception that surfaced.</param>
    public AudioCodecException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
