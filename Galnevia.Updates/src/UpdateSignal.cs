/*
 * Runs a background loop that asks the update server, with a held request, for the newest build on
 * a channel, and raises NewerBuildOut when a build newer than the running one appears. Start
 * captures the caller's synchronization context and launches the loop; Dispose cancels it. Each
 * round creates a fresh UpdateClient, waits up to the hold time for an answer, records the newest
 * parsed version in Newest and sends its text back as known on the next round, then pauses for a
 * minute. Failures are logged and the loop carries on.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace Galnevia.Updates;

/// <summary>Tells somebody else's program when a build newer than its own has come out,
/// instead of asking once a day.</summary>
/// <remarks>The asking goes on in a new task, and the telling is made back on the context
/// that <see cref="Start"/> was called from: this class simply has no notion of a window,
/// and that is what keeps it testable.</remarks>
internal sealed class UpdateSignal : IDisposable
{
    /// <summary>How long the server is asked to hold one answer for.</summary>
    public static readonly TimeSpan Hold = TimeSpan.FromSeconds(50);

    /// <summary>The pause between one asking and the next asking.</summary>
    public static readonly TimeSpan Pause = TimeSpan.FromMinutes(1);

    private readonly Uri _server;
    private readonly BuildVersion _running;
    private readonly string _channel;
    private readonly HttpMessageHandler? _handler;
    private readonly ILogger _log;
    private readonly UpdateVerifier _verifier;
    /// <summary>
    /// Cancelled by Dispose; its token ends the loop whether it is waiting for an answer or
    /// pausing.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    // The context Start was called on, so that the event is raised there and not on the
    // task that asks.
    private System.Threading.SynchronizationContext? _context;

    // Five seconds are what it is held for at least, whatever came back, so that a program
    // with no route to the server is not going to speak to one in a loop.
    private static readonly TimeSpan HeldAtLeast = TimeSpan.FromSeconds(5);

    public UpdateSignal(
        Uri server, BuildVersion running, ILogger log,
        HttpMessageHandler? handler = null, string? channel = null,
        UpdateVerifier? verifier = null)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(running);
        ArgumentNullException.ThrowIfNull(log);
        _server   = server;
        _running  = running;
        // Without an explicit channel, the one derived from the running build's version is used.
        _channel  = channel ?? running.Channel;
        _log      = log;
        _handler  = handler;
        _verifier = verifier ?? UpdateVerifier.BuiltIn;
    }

    /// <summary>What somebody else's program is told, once: the first build seen offering
    /// more. Raised again for a build newer than that one, and never for an older one.</summary>
    public event EventHandler<BuildVersion>? NewerBuildOut;

    /// <summary>The newest build the server has offered so far.</summary>
    public BuildVersion? Newest { get; private set; }

    /// <summary>Starts asking, on a task of its own, until <see cref="Dispose"/>.</summary>
    public void Start()
    {
        // Captured before the loop starts, because inside Task.Run there is no context. When Start
        // is called from a thread without one, the event is raised on the loop's thread.
        _context = System.Threading.SynchronizationContext.Current;
        _ = Task.Run(() => RunAsync(_stop.Token), CancellationToken.None);
    }

    public void Dispose()
    {
        _stop.Cancel();
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // Null on the first round, which is sent as an empty known value; afterwards it holds the
        // text of the newest build seen.
        string? known = null;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // One client per asking: UpdateClient owns its HttpClient, and a client per
                // minute is the price of having no state held between them.
                using var client = new UpdateClient(_server, _handler, _verifier);

                var sw = System.Diagnostics.Stopwatch.StartNew();
                var info = await client.GetLatestAsync(_channel, known, Hold, cancellationToken)
                                       .ConfigureAwait(false);
                // For example, an answer after 2 seconds is followed by a 3-second pause before it
                // is handled, and one after 50 seconds causes no pause.
                var rest = HeldAtLeast - sw.Elapsed;
                if (rest > TimeSpan.Zero)
                    await PauseAsync(rest, cancellationToken).ConfigureAwait(false);

                if (info is not null)
                {
                    var offered = BuildVersion.Parse(info.Version);
                    // Newest only moves forward: a version that does not parse, or one not newer
                    // than Newest, is ignored and known stays as it was.
                    if (offered is not null && offered.IsNewerThan(Newest))
                    {
                        Newest = offered;
                        // The server holds the next answer until a build other than this
                        // one is out.
                        known = info.Version;
                        // For example, when the server first offers the running version itself,
                        // Newest is set but nobody is told; a later build above it is then told.
                        if (offered.IsNewerThan(_running))
                            Tell(offered);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation from Dispose ends the loop here; a timeout from the client's
                // own limit does not match and is logged below.
                return;
            }
            catch (Exception e)
            {
                // The server not answering is how this usually looks, and is not worth
                // anything: the next minute decides again.
                _log.LogInformation(e, "asking the update server, or reading the answer, went wrong");
            }

            try
            {
                // The one-minute pause follows every round, failed ones included, so the server is
                // asked at most once per minute plus the hold time.
                await Task.Delay(Pause, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void Tell(BuildVersion offered)
    {
        SynchronizationContext? context = _context;
        if (context is not null)
            context.Post(static (state) =>
            {
                // The state tuple carries the instance and the version into a static lambda, and
                // the event field is read only when the posted callback runs on the context.
                var (signal, version) = ((UpdateSignal, BuildVersion))state!;
                signal.NewerBuildOut?.Invoke(signal, version);
            }, (this, offered));
        else
            NewerBuildOut?.Invoke(this, offered);
    }

    private static async Task PauseAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation is swallowed here, and the loop then ends when the Pause delay throws.
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        { }
    }
}
