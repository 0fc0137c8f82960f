/*
 * Represents one print queue added through a PrintQueueManager and ties its removal and its loss
 * to it. Remove and Dispose go through the manager under a lock and keep the result. The manager
 * is released after every attempt. RaiseLost records the loss once, and the Lost event delivers it
 * to current handlers and to any added later.
 */
namespace Galnevia.Host.Platform.Printing;

/// A print queue Galnevia added for a network printer. Removing it, or disposing it, removes
/// the queue; a removal that succeeded is not repeated.
public sealed class PrintQueue : IDisposable
{
    private readonly PrintQueueManager _manager;
    private Action<PrintQueueLoss>? _lostHandlers;
    private PrintQueueLoss? _lost;
    private PrintQueueRemoval? _removal;
    private volatile bool _removing;
    private readonly object _removeGate = new();
    private readonly object _lostGate = new();

    internal PrintQueue(PrintQueueManager manager, PrintQueueJournalEntry entry, string queueName, string portName)
    {
        _manager = manager;
        Entry = entry;
        QueueName = queueName;
        PortName = portName;
    }

    public PrintQueueJournalEntry Entry { get; }

    public Guid PrinterUuid => Entry.PrinterUuid;

    public Uri PrinterUrl => new(Entry.PrinterUrl);

    /// The queue's name.
    public string QueueName { get; }

    /// The port's name.
    public string PortName { get; }

    /// Raised once, when the queue is lost. A handler added after that is called at once.
    public event Action<PrintQueueLoss>? Lost
    {
        add
        {
            PrintQueueLoss? lost;
            lock (_lostGate)
            {
                // The handler is stored and the recorded loss is taken under one lock, then the
                // handler is called outside it. A handler added after the loss hears it exactly
                // once, and a handler may add or remove handlers without blocking on the lock.
                _lostHandlers += value;
                lost = _lost;
            }

            if (lost is { } loss)
            {
                value?.Invoke(loss);
            }
        }
        remove
        {
            lock (_lostGate)
            {
                _lostHandlers -= value;
            }
        }
    }

    /// How many times the queue was found missing when it should still be there.
    internal int Misses { get; set; }

    internal bool IsRemoving => _removing;

    public PrintQueueRemoval Remove()
    {
        lock (_removeGate)
        {
            var previous = _removal;
            // An earlier removal that failed, or none at all, leads to a new attempt.
            if (previous is not null && previous.Succeeded)
            {
                return previous;
            }

            _removing = true;
            try
            {
                _removal = _manager.RemoveEntry(Entry, true, CancellationToken.None, false);
            }
            finally
            {
                // Release runs whether RemoveEntry returned or threw.
                _manager.Release(this);
            }

            return _removal;
        }
    }

    public void Dispose() => _ = Remove();

    internal void RaiseLost(PrintQueueLoss loss)
    {
        Action<PrintQueueLoss>? handlers;
        lock (_lostGate)
        {
            // Only the first loss is kept and raised. Later calls return at once without calling
            // any handler.
            if (_lost is not null)
            {
                return;
            }

            _lost = loss;
            handlers = _lostHandlers;
        }

        handlers?.Invoke(loss);
    }
}
