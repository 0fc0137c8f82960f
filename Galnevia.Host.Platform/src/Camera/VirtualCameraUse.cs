/*
 * Holds two records used by the camera-use guard. The first is a value snapshot of whether a
 * consumer has the camera open and which processes hold it. The second is the guard's timing and
 * logging options. VirtualCameraUse compares by content, so repeated readings of the same state
 * are equal, and the options expose every wait and the clock as init-only settings with defaults.
 */
namespace Galnevia.Host.Platform.Camera;

/// <summary>
/// Whether assigning a newly selected source would disturb a consumer that has not started yet.
/// A video conferencing host usually opens its camera when a meeting begins, which may be long
/// after this application connects to a sender; switching sources earlier therefore makes the
/// original selection stale.
/// </summary>
/// <param name="InUse">A consumer pin is currently open.</param>
/// <param name="ProcessIds">The consuming processes. This is observability only; identity does not prove that the capture will start against this source.</param>
public sealed record VirtualCameraUse(
    bool InUse,
    IReadOnlyList<uint> ProcessIds)
{
    /// <summary>
    /// A shared empty value; a fresh "no consumer" reading compares equal to it through the
    /// sequence-based Equals.
    /// </summary>
    public static VirtualCameraUse None { get; } = new(false, Array.Empty<uint>());

    /// <summary>
    /// Replaces the record's generated equality, which would compare the list by reference. Here
    /// the process IDs must match element by element and in order, so [10, 20] and [20, 10] are not
    /// equal.
    /// </summary>
    public bool Equals(VirtualCameraUse? other) =>
        other is not null &&
        InUse == other.InUse &&
        ProcessIds.SequenceEqual(other.ProcessIds);

    /// <summary>
    /// Hashes only the count, which agrees with Equals because equal sequences have equal counts;
    /// different lists of the same length simply share a hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(InUse, ProcessIds.Count);
}

/// <summary>
/// Timing for the camera-use guard. Every duration comes from a <see cref="TimeProvider"/>, so
/// a test supplies its own clock instead of waiting out a real pause in <c>Task.Delay</c>.
/// </summary>
public sealed record VirtualCameraUseWatchOptions
{
    /// <summary>
    /// How long a newly observed consumer has to prove itself before it is believed. The
    /// unreferenced probe acquires a short-lived activation, so a reading this close to the
    /// observation is usually that probe — the pair then agrees, nothing changed, and the user
    /// hears nothing.
    /// </summary>
    public TimeSpan Settle { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// How soon to confirm. Long enough that the confirmation is not the same experience as the
    /// observation, short enough that a camera which opens, shows itself and closes again in a
    /// few seconds still produces the notice.
    /// </summary>
    public TimeSpan Recheck { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long the empty condition has to hold before it is believed — and the transition this
    /// exists for is the one that says the current choice is <em>in</em> use, so believing it
    /// late is the error. Waiting out one enumeration pass, which on the unpackaged fallback
    /// costs a media activation apiece.
    /// </summary>
    public TimeSpan Review { get; init; } = TimeSpan.FromMilliseconds(1250);

    public TimeProvider Clock { get; init; } = TimeProvider.System;

    /// <summary>
    /// A breadcrumb per ignored change. Necessarily after the fact: there is no console to read
    /// while self-contained startup is choosing between relaunching and continuing.
    /// </summary>
    public Action<string>? Log { get; init; }
}
