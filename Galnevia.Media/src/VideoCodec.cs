/*
 * Defines the codec layer's exceptions: a base type for anything the encoder or decoder could not
 * do, and a sealed subtype for FFmpeg libraries failing to load, neither carrying more than a
 * message and inner exception.
 */
namespace Galnevia.Media;

/// <summary>
/// Something the encoder or decoder could not do.
///
/// Deliberately distinct from ordinary exceptions: a capture service treats "the encoder said no"
/// as an operational event (log, back off, maybe recreate the session) rather than as a crash.
/// </summary>
public class VideoCodecException : Exception
{
    public VideoCodecException(string message)
        : base(message)
    {
    }

    public VideoCodecException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// The FFmpeg libraries could not be found or loaded.
/// </summary>
public sealed class FfmpegLoadException : VideoCodecException
{
    /// <summary>
    /// Both constructors pass straight to VideoCodecException, so a handler catching that base type
    /// also receives load failures.
    /// </summary>
    public FfmpegLoadException(string message)
        : base(message)
    {
    }

    public FfmpegLoadException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

}
