/*
 * One add from the request's side: the printer is held and journaled before Windows is asked, the
 * add runs on its own thread behind the gate, and the request waits for it and then for the queue
 * to show up in the spooler's lists. A request that gives up hands the add to GiveUpOnAddAsync; a
 * failed add or a queue that never shows up is removed again through FinishAsync. Only a queue
 * that was found is tracked and handed back.
 */
namespace Galnevia.Host.Platform.Printing;

public sealed partial class PrintQueueManager
{
    private async Task<PrintQueue?> AddCoreAsync(
        AddAttempt attempt,
        Guid printerUuid,
        Uri printerUrl,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
        ArgumentNullException.ThrowIfNull(printerUrl);
        cancellationToken.ThrowIfCancellationRequested();

        // Held first, so a clean-up that runs meanwhile leaves this printer alone; journaled before
        // Windows is asked, so a host that stops mid-add leaves a record of what may have been made.
        Hold(printerUuid);
        var entry = new PrintQueueJournalEntry(printerUuid, printerUrl.AbsoluteUri, _time.GetUtcNow());
        attempt.Entry = entry;
        WriteJournal(entry);

        var adding = StartAdd(attempt, printerUrl);
        PrintQueueResult result;
        try
        {
            result = await adding.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The add is not cancelled, only given up on: what it makes is removed when it returns.
            await GiveUpOnAddAsync(attempt, adding).ConfigureAwait(false);
            throw;
        }

        if (!result.Succeeded)
        {
            Log($"adding the queue of printer {printerUuid:D} failed: {result}");
            await FinishAsync(attempt, windowsMadeIt: false).ConfigureAwait(false);
            throw new PrintQueueException(result);
        }

        PrintQueueRecord? found;
        try
        {
            found = await FindAsync(entry, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is OperationCanceledException or PrintQueueException)
        {
            // Windows made the queue; whatever of it can be found goes again.
            await FinishAsync(attempt, windowsMadeIt: true).ConfigureAwait(false);
            throw;
        }

        if (found is null)
        {
            var seen = await SeenAtTheEndAsync().ConfigureAwait(false);
            Log($"Windows added a queue for printer {printerUuid:D}, but none tied to it was listed within {_options.FindTimeout.TotalSeconds:0.#} s{seen}");
            await FinishAsync(attempt, windowsMadeIt: true).ConfigureAwait(false);
            return null;
        }

        var queue = new PrintQueue(this, entry, found.Name, found.PortName);
        // Tracking replaces the hold's placeholder, so settling afterwards leaves the queue held.
        Track(queue);
        attempt.Settle();
        Log($"printer {printerUuid:D} prints through the queue '{found.Name}' on the port '{found.PortName}'");
        return queue;
    }
}
