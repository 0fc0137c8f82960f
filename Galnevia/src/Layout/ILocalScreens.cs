/*
 * Where the planner reads this PC's monitors from: the system in the program, a fixed list in
 * the self-check.
 */
namespace Galnevia.Client.Layout;

/// <summary>The monitors of this PC.</summary>
internal interface ILocalScreens
{
    /// <summary>The monitors as they are now, read again on every call.</summary>
    IReadOnlyList<LocalScreen> GetScreens();
}
