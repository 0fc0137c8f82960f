/*
 * Caches prepared keyboard layouts by table id, each with a hold count. It records every prepare,
 * activate, restore and release in order and tracks which cached layout is active. Preparing the
 * same table id again returns the same instance and adds a hold. Release takes a hold away and
 * drops the entry only when the last hold goes, clearing the active layout if it was that one.
 * Activate accepts only the exact cached instance. SimulateStateChange reports on the active
 * layout through StateChanged.
 */
using Galnevia.Host.Core;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Simulation;

/// <summary>
/// The simulated keyboard layout service - holding and releasing cached tables, ending the
/// preparation of one that changes underneath it, and applying and restoring the host's own layout.
/// Nothing touches the machine; the applied layout is recorded, not loaded.
/// </summary>
public sealed class SimulatedKeyboardLayouts : IKeyboardLayouts
{
    /// <summary>
    /// One lock covers the call record, the cache and the active layout.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly List<SimulatedKeyboardLayoutCall> _calls = [];
    /// <summary>
    /// Maps a table id to the shared prepared instance and the number of prepares still holding it.
    /// </summary>
    private readonly Dictionary<string, (PreparedKeyboardLayout Layout, int Holds)> _prepared = [];
    private PreparedKeyboardLayout? _active;

    /// <inheritdoc />
    public event Action<PreparedKeyboardLayout, KeyboardLayoutResult, KeyboardLayoutReason>? StateChanged;

    /// <summary>Gets what was done to it, in order, cached tables and their holders by the table id.</summary>
    public IReadOnlyList<SimulatedKeyboardLayoutCall> Calls
    {
        get { using (_gate.EnterScope()) { return [.. _calls]; } }
    }

    /// <inheritdoc />
    public Task<PreparedKeyboardLayout> PrepareAsync(KeyboardLayoutTable table, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(table);
        cancellationToken.ThrowIfCancellationRequested();
        using (_gate.EnterScope())
        {
            _calls.Add(new SimulatedKeyboardLayoutCall(SimulatedKeyboardLayoutOperation.Prepare, table.Id));
            (PreparedKeyboardLayout layout, int holds) = _prepared.GetValueOrDefault(table.Id);
            // A new layout starts as Prepared with no reason, under the table's name.
            layout ??= new PreparedKeyboardLayout(table.Id, KeyboardLayoutResult.Copy, KeyboardLayoutReason.None, table.Name, null);
            _prepared[table.Id] = (layout, holds + 1);
            return Task.FromResult(layout);
        }
    }

    /// <inheritdoc />
    public bool Activate(PreparedKeyboardLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        using (_gate.EnterScope())
        {
            _calls.Add(new SimulatedKeyboardLayoutCall(SimulatedKeyboardLayoutOperation.Activate, layout.TableId));
            // Reference equality rather than record equality, so an equal-looking layout from an
            // earlier, released cache entry is refused and the active layout stays unchanged.
            if (_prepared.TryGetValue(layout.TableId, out (PreparedKeyboardLayout Cached, int) held) && ReferenceEquals(held.Cached, layout))
            {
                _active = layout;
                return true;
            }

            return false;
        }
    }

    /// <inheritdoc />
    public void Restore()
    {
        using (_gate.EnterScope())
        {
            _calls.Add(new SimulatedKeyboardLayoutCall(SimulatedKeyboardLayoutOperation.Restore, null));
            // Only the active layout is cleared; cached entries and their holds stay as they were.
            _active = null;
        }
    }

    /// <inheritdoc />
    public Task ReleaseAsync(IReadOnlyCollection<PreparedKeyboardLayout> layouts, CancellationToken cancellationToken)
    {
        using (_gate.EnterScope())
        {
            foreach (PreparedKeyboardLayout layout in layouts)
            {
                _calls.Add(new SimulatedKeyboardLayoutCall(SimulatedKeyboardLayoutOperation.Release, layout.TableId));
                // A layout missing from the cache, or not the cached instance, is still recorded
                // but changes nothing.
                if (_prepared.TryGetValue(layout.TableId, out (PreparedKeyboardLayout Cached, int Holds) held) && ReferenceEquals(held.Cached, layout))
                {
                    // A layout prepared twice needs two releases: the first leaves one hold, and
                    // the layout stays active if it was.
                    if (held.Holds > 1)
                    {
                        _prepared[layout.TableId] = (layout, held.Holds - 1);
                    }
                    else
                    {
                        // The active layout is cleared only together with its last hold.
                        if (ReferenceEquals(_active, layout))
                        {
                            _active = null;
                        }

                        _prepared.Remove(layout.TableId);
                    }
                }
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Simulates the active layout failing or coming back, carrying past what the layout was
    /// supposed to be - what Windows changing a layout underneath the session looks like.
    /// </summary>
    public void SimulateStateChange(KeyboardLayoutResult result, KeyboardLayoutReason reason, string? hostLayoutName)
    {
        using (_gate.EnterScope())
        {
            PreparedKeyboardLayout? active = _active;
            if (active is not null)
            {
                // Raised under the lock with a copy that carries the given host layout name; the
                // stored active layout itself is unchanged, and nothing is raised while no layout
                // is active.
                StateChanged?.Invoke(active with { HostLayoutName = hostLayoutName }, result, reason);
            }
        }
    }
}

/// <summary>One thing that was done to a <see cref="SimulatedKeyboardLayouts"/>.</summary>
/// <param name="Operation">What was done.</param>
/// <param name="TableId">The GUID of the table prepared, activated or released, absent for restoring.</param>
public sealed record SimulatedKeyboardLayoutCall(SimulatedKeyboardLayoutOperation Operation, string? TableId);
