/*
 * Lets the poll thread of SessionSocket sleep between passes while any other thread can cut the
 * sleep short. A wake that comes while the loop is busy is kept, so the next wait returns at once;
 * several wakes before one wait count as one.
 */
namespace Galnevia.Transport;

/// <summary>
/// Attente du fil de poll, interrompue par <see cref="Wake"/> depuis n'importe quel fil.
/// </summary>
internal sealed class PollWaiter : IDisposable
{
    private readonly AutoResetEvent _signal = new(false);
    private volatile bool _disposed;

    /// <summary>
    /// Waits until <see cref="Wake"/> is called or <paramref name="milliseconds"/> have passed.
    /// </summary>
    public void Wait(int milliseconds) => _signal.WaitOne(milliseconds);

    /// <summary>
    /// Ends the current or the next wait. A wake that races with <see cref="Dispose"/> is dropped.
    /// </summary>
    public void Wake()
    {
        if (_disposed)
            return;
        try { _signal.Set(); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        _disposed = true;
        _signal.Dispose();
    }
}
