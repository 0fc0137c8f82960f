/*
 * The server's answer to how its users sign in, read before anyone is signed in: the sign-in
 * window asks it of an address first, and only accepts a server that names the client's own
 * identity service.
 */
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.Core;

public sealed partial class GalneviaApi
{
    /// <summary>Reads how the server signs its users in; no token is sent.</summary>
    public async Task<AuthConfigResponse> GetAuthConfigAsync(CancellationToken cancellationToken = default)
    {
        using var request = Create(HttpMethod.Get, RestRoutes.AuthConfig);
        using var response = await SendAsync(request, "Asking how the server signs in", cancellationToken)
            .ConfigureAwait(false);
        return await ReadAsync<AuthConfigResponse>(response, "Asking how the server signs in", cancellationToken)
            .ConfigureAwait(false);
    }
}
