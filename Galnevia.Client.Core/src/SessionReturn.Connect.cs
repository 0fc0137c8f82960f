/*
 * Connects again after a move: each attempt gets its own token, bounded by the deadline the host
 * gave plus the margin, and a failed attempt is tried again after the retry pause while the
 * deadline leaves room for one more. The caller's cancellation ends the whole return at once.
 */
namespace Galnevia.Client.Core;

public static partial class SessionReturn
{
    /// <summary>
    /// Runs <paramref name="attempt"/> until one succeeds or the move's wait and the
    /// <see cref="Margin"/> have passed; the last failure is thrown then.
    /// </summary>
    public static async Task<T> ConnectAsync<T>(
        SessionMove move,
        Func<CancellationToken, Task<T>> attempt,
        TimeProvider clock,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(move);
        ArgumentNullException.ThrowIfNull(attempt);
        ArgumentNullException.ThrowIfNull(clock);

        var deadline = clock.GetUtcNow() + move.Wait + Margin;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var left = deadline - clock.GetUtcNow();
            // An attempt never runs past the deadline: its own token is cancelled there.
            using var timeout = new CancellationTokenSource(left > TimeSpan.Zero ? left : TimeSpan.Zero, clock);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            try
            {
                return await attempt(linked.Token).ConfigureAwait(false);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested
                                    && clock.GetUtcNow() + RetryPause < deadline)
            {
                // The old tunnel may still hold the host for a moment: try again shortly.
            }

            await Task.Delay(RetryPause, clock, cancellationToken).ConfigureAwait(false);
        }
    }
}
