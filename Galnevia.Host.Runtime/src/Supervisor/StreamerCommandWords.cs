/*
 * Builds the argument lists a non-elevated instance is launched with: the streamer mode word
 * first, then either the caller's arguments or the lock word.
 */
namespace Galnevia.Host.Runtime.Supervisor;

/// <summary>
/// The words a non-elevated instance passes to the host's dispatcher.
/// </summary>
public static class StreamerCommandWords
{
    /// <summary>The mode word.</summary>
    public const string Mode = "streamer";
    /// <summary>
    /// The word after the mode that asks for locking.
    /// </summary>
    public const string Lock = "lock";

    /// <summary>
    /// The words a signaller launches with: the mode first, then the given arguments.
    /// </summary>
    public static IReadOnlyList<string> ForStreamer(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // One slot more than the arguments, for the mode in front; an empty list gives just the
        // mode.
        var words = new string[arguments.Count + 1];
        words[0] = Mode;
        for (var index = 0; index < arguments.Count; index++)
        {
            words[index + 1] = arguments[index];
        }
        return words;
    }

    public static IReadOnlyList<string> ForLock() => [Mode, Lock];
}
