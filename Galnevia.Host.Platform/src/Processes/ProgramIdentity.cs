/*
 * A value pairing a process id with its creation time in file-time ticks. Equality compares both
 * fields, which is how a reused id is told apart from the program that held it before.
 */
namespace Galnevia.Host.Platform.Processes;

/// <summary>
/// A running program as the operating system knows it: its process id and when it was started.
/// </summary>
/// <remarks>
/// <para>
/// The id on its own is not enough: a number is re-used, and once a program has exited another
/// can be given it, after which asking to close would ask that one and ending it would make the
/// same mistake more forcefully. <c>CreationTime</c> is what separates the two.
/// </para>
/// <para>
/// It is a plain value: nothing held here needs to be closed or disposed.
/// </para>
/// </remarks>
public readonly record struct ProgramIdentity(uint ProcessId, long CreationTime)
{
    /// <summary>
    /// When the program was started, in UTC.
    /// </summary>
    /// <returns>
    /// <see cref="DateTime.MinValue"/> for a time that cannot be expressed.
    /// </returns>
    public DateTime CreatedAtUtc
    {
        get
        {
            // FromFileTimeUtc throws for negative values or values past DateTime.MaxValue. Such
            // times become MinValue instead, so ToString never throws.
            if (CreationTime < 0 || CreationTime > MaxFileTime) return DateTime.MinValue;
            return DateTime.FromFileTimeUtc(CreationTime);
        }
    }

    /// <inheritdoc />
    public override string ToString() => $"process {ProcessId} created {CreatedAtUtc:O}";

    /// <summary>
    /// The upper file-time bound is computed once and used by every range check.
    /// </summary>
    private static readonly long MaxFileTime = DateTime.MaxValue.ToFileTimeUtc();
}
