/*
 * Init-only clipboard transfer settings: an eight-chunk window, 20 ms retry delay and ten-second
 * give-up.
 */
namespace Galnevia.Transport.Clipboard;

public sealed record ClipboardSyncOptions
{
    public int WindowChunks { get; init; } = 8;
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromMilliseconds(20);
    public TimeSpan GiveUpAfter { get; init; } = TimeSpan.FromSeconds(10);
}
