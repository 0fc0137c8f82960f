namespace Galnevia.Transport.Clipboard;

/// <summary>
/// What one clipboard exchange has carried, counted since it was made.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="ClipsSent"/> and <see cref="ClipsReceived"/> count the clips that are made, not the messages
/// that carry them: a clip is a message, or more than one when it is larger than a message can be.
/// <see cref="BytesSent"/> and <see cref="BytesReceived"/> count the clips' bytes those messages carry,
/// without the chunk headers.
/// </para>
/// <para>
/// <see cref="ClipsSuperseded"/> is a clip that is set aside because a later one came in its place before it
/// was sent or handed over. It is a tally of situations rather than a count per clip: one that is set aside
/// in two places counts twice. They are not errors: the latest clip is the one that counts
/// (<see cref="ClipboardSync"/>).
/// </para>
/// <para>
/// <see cref="ClipsDropped"/> is a clip the link could not carry to the end, or one that could not be read.
/// </para>
/// </remarks>
/// <param name="ClipsSent">The clips the port has taken whole.</param>
/// <param name="ClipsReceived">The clips assembled and read back whole.</param>
/// <param name="BytesSent">The clips' bytes the port has taken, headers excluded.</param>
/// <param name="BytesReceived">The same, arriving.</param>
/// <param name="ClipsSuperseded">The clips set aside for being succeeded before being made.</param>
/// <param name="ClipsDropped">The clips the link could not carry to the end.</param>
public readonly record struct ClipboardStatistics(
    long ClipsSent,
    long ClipsReceived,
    long BytesSent,
    long BytesReceived,
    long ClipsSuperseded,
    long ClipsDropped);
