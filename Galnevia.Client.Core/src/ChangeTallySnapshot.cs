/*
 * The four counts of a ChangeTally taken at one moment under its lock: frames shown, change
 * numbers missed, numbering restarts (epochs), and the last change number seen (null before the
 * first frame and after a rebase).
 */
namespace Galnevia.Client.Core;

/// <summary>
/// A ChangeTally's counts from one moment; the default value is a tally that has seen nothing.
/// </summary>
public readonly record struct ChangeTallySnapshot(long Shown, long Missed, long Epoch, ushort? Last);
