/*
 * Asks the system, once, for the access to the local network that a direct connection to a PC
 * on the same network needs. LocalNetworkPrompt asks and logs the answer; NoLocalNetworkAccess
 * asks nothing.
 */
namespace Galnevia.Client.Shell;

/// <summary>Asks for access to the local network.</summary>
internal interface ILocalNetworkAccess
{
    /// <summary>Asks, and completes once the system has answered.</summary>
    Task PromptAsync(CancellationToken cancellationToken);
}
