/*
 * Settings read once by the ProgramCloser constructor, which checks them through Validate.
 */
namespace Galnevia.Host.Platform.Processes;

/// <summary>
/// How <see cref="ProgramCloser"/> waits for a program to close.
/// </summary>
public sealed record ProgramCloserOptions
{
    /// <summary>
    /// The time between two looks at whether a program is still running. Default 50 ms.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// What the waiting is timed by. By default the system clock.
    /// </summary>
    /// <remarks>
    /// Lets a test decide that a program has taken longer than, say, thirty seconds without
    /// waiting for it. Never read through <see cref="DateTime"/>: one jump would end a good wait
    /// early or run it far longer than asked.
    /// </remarks>
    public TimeProvider? TimeProvider { get; init; }

    /// <summary>
    /// Where what the closer does, and why it did not do it, is reported. By default
    /// <see langword="null"/>, which records nothing.
    /// </summary>
    /// <remarks>
    /// Only a program's name, its process id and which rule applied.
    /// </remarks>
    public Action<string>? Log { get; init; }

    /// <summary>
    /// Called from the ProgramCloser constructor. A zero or negative interval is rejected because a
    /// zero delay would let the wait loop poll with no pause at all.
    /// </summary>
    public void Validate()
    {
        if (PollInterval <= TimeSpan.Zero)
        {
            throw new ArgumentException("The time between two looks is positive.", nameof(PollInterval));
        }
    }
}
