/*
 * Keeps one ushort change per (stream, frame) pair until TryTake returns and removes it or Remove
 * drops it. Memory stays bounded by emptying the whole map once it grows past Limit, rather than
 * by tracking the age of entries.
 */
namespace Galnevia.Client.Core;

/// <summary>
/// Remembers a change for each frame, keyed by stream and frame number,
/// until it is taken or removed.
/// </summary>
internal sealed class FrameChangeMap
{
    /// <summary>
    /// How many changes may be remembered before all of them are dropped -
    /// the memory bound.
    /// </summary>
    public const int Limit = 512;

    /// <summary>
    /// The tuple key keeps frames with the same number on different streams apart.
    /// </summary>
    private readonly Dictionary<(byte Stream, uint Frame), ushort> _changes = new();

    /// <summary>Gets how many changes are remembered.</summary>
    public int Count => _changes.Count;

    /// <summary>
    /// Remembers <paramref name="change"/> for the frame
    /// <paramref name="frame"/> of <paramref name="stream"/>.
    /// </summary>
    public bool TryAdd(byte stream, uint frame, ushort change)
    {
        // The check runs before the add, so the map can reach 513 entries; the next TryAdd empties
        // it and then stores its own entry. Adding a key that is already present returns false and
        // keeps the earlier change.
        ClearIfOverLimit();
        return _changes.TryAdd((stream, frame), change);
    }

    /// <summary>Clears the remembered changes once there are more than <see cref="Limit"/>.</summary>
    internal void ClearIfOverLimit()
    {
        // The comparison is strictly greater than, so exactly Limit entries are kept and not
        // cleared.
        if (_changes.Count > Limit)
        {
            _changes.Clear();
        }
    }

    /// <summary>Drops the remembered change of a frame.</summary>
    public bool Remove(byte stream, uint frame) => _changes.Remove((stream, frame));

    /// <summary>
    /// Takes the remembered change of the frame <paramref name="frame"/> of
    /// <paramref name="stream"/>, when there was one.
    /// </summary>
    public bool TryTake(byte stream, uint frame, out ushort change) =>
        _changes.Remove((stream, frame), out change);
}
