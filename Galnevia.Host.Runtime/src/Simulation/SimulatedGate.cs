/*
 * A latch built on a TaskCompletionSource that completes once, on the first Release. Async and
 * blocking waiters both count themselves in _waiting only while they stall, so a test can poll
 * Waiting until an operation is known to be stuck, then release it. RunContinuationsAsynchronously
 * keeps the awaiting code from running inline on the thread that calls Release.
 */
namespace Galnevia.Host.Runtime.Simulation;

/// <summary>
/// A one-shot latch a simulated backend consults to stall device operations.
/// </summary>
public sealed class SimulatedGate
{
    /// <summary>
    /// The state the operations stall on until <see cref="Release"/> sets it.
    /// </summary>
    private readonly TaskCompletionSource _open =
        new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// The number of operations currently stalled on this gate.
    /// </summary>
    private int _waiting;

    /// <summary>
    /// <see langword="true"/> once <see cref="Release"/> has been called.
    /// </summary>
    public bool IsOpen => this._open.Task.IsCompleted;

    /// <summary>
    /// Gets the number of operations currently stalled on this gate – the
    /// completion-continuation count of the underlying task source is not a
    /// stable observable, so the stalls are tracked directly.
    /// </summary>
    public int Waiting => Volatile.Read(ref this._waiting);

    /// <summary>
    /// Lets every stalled operation proceed. Idempotent.
    /// </summary>
    public void Release() => this._open.TrySetResult();

    /// <summary>
    /// Stalls the caller while the gate is closed.
    /// </summary>
    /// <param name="cancellationToken">Cancels the wait.</param>
    /// <param name="honourCancellation">
    /// <see langword="false"/> simulates an operation that ignores
    /// cancellation – the teardown must then still return.
    /// </param>
    internal async Task WaitAsync(CancellationToken cancellationToken, bool honourCancellation)
    {
        // The count goes up before the wait starts, so Waiting is already above zero while the
        // caller is stalled.
        Interlocked.Increment(ref this._waiting);
        try
        {
            // When cancellation is honoured, Task.WaitAsync throws OperationCanceledException on
            // cancellation while the gate stays closed. Otherwise the raw task is awaited and the
            // token has no effect. If the gate is already open, the await completes at once.
            await (honourCancellation ? this._open.Task.WaitAsync(cancellationToken) : this._open.Task)
                .ConfigureAwait(false);
        }
        finally
        {
            // The finally block lowers the count on release, on cancellation and on any exception
            // alike, so Waiting never keeps a stall that has ended.
            Interlocked.Decrement(ref this._waiting);
        }
    }

    /// <summary>
    /// Stalls the caller, unconditionally and synchronously – for paths that
    /// cannot await, such as a device's disposal. Counted in
    /// <see cref="Waiting"/> exactly like <see cref="WaitAsync"/>, so a test
    /// still observes the stall.
    /// </summary>
    internal void Wait()
    {
        Interlocked.Increment(ref this._waiting);
        try
        {
            // Blocks the calling thread without a token, so only Release ends this wait.
            this._open.Task.Wait();
        }
        finally
        {
            Interlocked.Decrement(ref this._waiting);
        }
    }
}
