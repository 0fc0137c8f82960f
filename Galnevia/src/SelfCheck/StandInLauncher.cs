/*
 * Stands in for the setup runner: each run logs its request, passes it with the observer and token
 * to the replaceable Play script, and logs the result the script yields. Until a scenario replaces
 * Play, every run concludes with a Failed result.
 */
using Galnevia.Host.Service.Setup;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// The injectable setup runner for scenarios that step through setup
/// device-free: records every request and every concluded result, and never
/// installs anything.
/// </summary>
internal sealed class StandInLauncher : ISetupLauncher
{
    /// <summary>Produces the reply the stand-in gives a request.</summary>
    public delegate Task<SetupResult?> Script(
        SetupLaunchRequest request, ISetupObserver observer, CancellationToken cancellationToken);

    /// <summary>The reply the stand-in gives a request.</summary>
    public Script Play { get; set; } = (_, _, _) => Task.FromResult<SetupResult?>(
        new SetupResult(SetupExit.Failed));

    /// <summary>Every setup request, in arrival order.</summary>
    public List<SetupLaunchRequest> Requests { get; } = [];

    /// <summary>Every concluded result, in order.</summary>
    public List<SetupResult?> Results { get; } = [];

    /// <summary>Whether a run ended by cancellation rather than by a result.</summary>
    public bool SawCancellation { get; private set; }

    /// <inheritdoc />
    public async Task<SetupResult?> RunAsync(
        SetupLaunchRequest request, ISetupObserver observer, CancellationToken cancellationToken)
    {
        // Logged first, so a request is counted even when the script throws or is cancelled.
        Requests.Add(request);
        try
        {
            SetupResult? result = await Play(request, observer, cancellationToken).ConfigureAwait(true);
            Results.Add(result);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so callers still see the cancellation; such a run adds nothing to Results,
            // and other exceptions propagate without setting this flag.
            SawCancellation = true;
            throw;
        }
    }
}
