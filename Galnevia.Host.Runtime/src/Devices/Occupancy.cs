/*
 * Identifies a process of the user's session by its pid and creation time, and describes a
 * foreground program the viewer sees, with whether it may be asked to close or ended.
 */
namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// Identifies one process of the user's session.
///
/// <para>The pid alone would not do, as pids are reused; the creation time tells apart two
/// processes that share a pid.</para>
/// </summary>
public readonly record struct OccupantId(uint ProcessId, long CreatedAt)
{
    /// <summary>
    /// Prints both parts, because the pid alone may later name a different process.
    /// </summary>
    public override string ToString() => $"process {ProcessId} created {CreatedAt}";
}

/// <summary>
/// A program in the user's session whose use the viewer can see: its image, a familiar name,
/// and whether it may be asked to close or be ended.
/// </summary>
public sealed record OccupantProgram(OccupantId Id, string Image, string Name, bool MayAskToClose, bool MayEnd);
