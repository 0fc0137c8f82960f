/*
 * Satisfies ILocalNetworkAccess without asking anything: PromptAsync returns an already completed
 * task, and callers share the stateless Instance.
 */
using Galnevia.Client.Core.Network;

namespace Galnevia.Client.Shell;

/// <summary>
/// Where no prompting is wanted or available: asking then changes
/// nothing.
/// </summary>
internal sealed class NoLocalNetworkAccess : ILocalNetworkAccess
{
    /// <summary>The one shared instance; it holds no state.</summary>
    public static NoLocalNetworkAccess Instance { get; } = new();

    public Task PromptAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
