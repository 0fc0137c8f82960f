/*
 * Turns one SessionRequest into a live session. CoreSessionConnector is the program's one, over
 * the client core's remote session.
 */
using Galnevia.Client.Sessions;

namespace Galnevia.Client.Shell;

/// <summary>Makes the session a connect attempt asks for.</summary>
internal interface ISessionConnector
{
    /// <summary>Connects to the PC of <paramref name="request"/> and returns the live session.</summary>
    Task<IClientSession> ConnectAsync(SessionRequest request, CancellationToken cancellationToken);
}
