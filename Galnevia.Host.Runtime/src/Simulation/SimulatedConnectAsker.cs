/*
 * Records each connection prompt it gets and answers with Answer after Delay. If Delay reaches the
 * prompt's own wait, it instead waits out that wait and returns NotAnswered.
 */
namespace Galnevia.Host.Runtime.Simulation;

/// <summary>
/// The asker a connection waits on, being asked whatever it is asked - a test decides what that is,
/// and how long it takes to say so, so the waiting and the answering can both be watched off it.
/// </summary>
public sealed class SimulatedConnectAsker : IConnectAsker
{
    private readonly object _gate = new();
    private readonly List<ConnectAsk> _asked = [];

    /// <summary>Gets or sets what answering it says.</summary>
    public AskAnswer Answer { get; set; }

    /// <summary>Gets or sets how long answering it takes, no time at all by default.</summary>
    public TimeSpan Delay { get; set; } = TimeSpan.Zero;

    /// <summary>Gets what it has been asked, in order.</summary>
    public IReadOnlyList<ConnectAsk> Asked
    {
        get { lock (_gate) { return _asked.ToArray(); } }
    }

    /// <inheritdoc />
    public async Task<AskAnswer> AskAsync(ConnectAsk ask, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ask);
        lock (_gate)
        {
            _asked.Add(ask);
        }

        // A delay equal to the wait counts as too late: a 5 s delay against a 5 s wait sleeps 5 s
        // and returns NotAnswered.
        if (Delay >= ask.Wait)
        {
            await Task.Delay(ask.Wait, cancellationToken).ConfigureAwait(false);
            return AskAnswer.NotAnswered;
        }

        // With no delay the answer returns without awaiting anything, and the cancellation token
        // is never checked on that path.
        if (Delay > TimeSpan.Zero)
        {
            await Task.Delay(Delay, cancellationToken).ConfigureAwait(false);
        }

        return Answer;
    }
}
