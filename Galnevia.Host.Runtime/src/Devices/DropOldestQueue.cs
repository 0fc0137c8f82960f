/*
 * Holds at most capacity items in a fixed ring, where producers add items and a consumer waits for
 * them, all under one monitor. When the ring is full, an enqueue evicts the oldest item and passes
 * it to the release callback after the lock is let go. Complete stops new items but lets the
 * consumer drain what remains before it sees Completed. Clear empties the ring and releases every
 * item in it.
 */
namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// A bounded queue that drops the oldest item when full and blocks its consumer when empty.
/// </summary>
/// <remarks>
/// A dropped item owns a pooled buffer, so the release is explicit and runs outside the
/// lock, on the producer's thread.
/// </remarks>
internal sealed class DropOldestQueue<T> where T : struct
{
    private readonly T[] _ring;
    private readonly Action<T> _release;
    private readonly object _gate = new();

    /// <summary>
    /// _head indexes the oldest item and _count says how many follow it, so the next free slot is
    /// (_head + _count) modulo the capacity.
    /// </summary>
    private int _head;
    private int _count;
    private bool _completed;

    public DropOldestQueue(int capacity, Action<T> release)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        ArgumentNullException.ThrowIfNull(release);

        _ring = new T[capacity];
        _release = release;
    }

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _count;
            }
        }
    }

    /// <summary>Returns <c>false</c> once the queue is completed, which is the driver's signal that it went away.</summary>
    public bool TryEnqueue(T item, out bool droppedOldest)
    {
        droppedOldest = false;
        // This is nullable because T is a struct, and "nothing dropped" must differ from a dropped
        // default item.
        T? dropped = null;

        lock (_gate)
        {
            if (_completed)
            {
                // The item is not released here; on false the caller still owns it.
                return false;
            }

            // With capacity 3, _head 1 and _count 3, the item at slot 1 is evicted, _head becomes
            // 2 and _count 2. The new item then goes to (2 + 2) % 3 = 1, the freed slot.
            if (_count == _ring.Length)
            {
                dropped = _ring[_head];
                _ring[_head] = default;
                _head = (_head + 1) % _ring.Length;
                _count--;
                droppedOldest = true;
            }

            _ring[(_head + _count) % _ring.Length] = item;
            _count++;

            Monitor.Pulse(_gate);
        }

        if (dropped is { } value)
        {
            _release(value);
        }

        return true;
    }

    /// <summary>
    /// Waits up to <paramref name="timeout"/> for an item.
    /// </summary>
    /// <remarks>
    /// <see cref="DequeueResult.Completed"/> means the queue has been completed <b>and</b>
    /// drained: a consumer that sees it must stop, and must not call again, because the
    /// queue will never yield anything.
    /// </remarks>
    public DequeueResult TryDequeue(TimeSpan timeout, out T item)
    {
        // TickCount64 is monotonic, so a clock change does not stretch the wait. A zero or
        // negative timeout checks once without waiting.
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;

        lock (_gate)
        {
            // This is a loop, not an if, because a wakeup does not promise an item, so the count
            // is checked again after every wait.
            while (_count == 0)
            {
                if (_completed)
                {
                    item = default;
                    return DequeueResult.Completed;
                }

                var remaining = deadline - Environment.TickCount64;
                if (remaining <= 0 || !Monitor.Wait(_gate, (int)Math.Min(remaining, int.MaxValue)))
                {
                    // The wait ran out, but an item may have arrived just before; it is taken here
                    // rather than reported as a timeout.
                    if (_count == 0)
                    {
                        item = default;
                        return _completed ? DequeueResult.Completed : DequeueResult.Timeout;
                    }
                }
            }

            item = _ring[_head];
            // Clearing the slot drops the ring's reference to the item once ownership has passed
            // to the caller.
            _ring[_head] = default;
            _head = (_head + 1) % _ring.Length;
            _count--;

            return DequeueResult.Item;
        }
    }

    /// <summary>Empties the queue, releasing every buffer still in it. Returns how many items were released.</summary>
    /// <remarks>
    /// The items are taken under the lock and released after it, so the release callback
    /// never runs while the lock is held.
    /// </remarks>
    public int Clear()
    {
        T[] released;
        lock (_gate)
        {
            released = TakeAll();
        }

        foreach (var item in released)
        {
            _release(item);
        }

        return released.Length;
    }

    /// <summary>No more items will be accepted, so a waiting consumer is let go once the queue empties.</summary>
    public void Complete()
    {
        lock (_gate)
        {
            _completed = true;
            // PulseAll wakes every waiting consumer so that each one sees the completed state.
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Must run under _gate. It copies the items oldest first and resets the ring to empty.
    /// </summary>
    private T[] TakeAll()
    {
        var items = new T[_count];
        for (var index = 0; index < items.Length; index++)
        {
            items[index] = _ring[(_head + index) % _ring.Length];
            _ring[(_head + index) % _ring.Length] = default;
        }

        _head = 0;
        _count = 0;
        return items;
    }
}
