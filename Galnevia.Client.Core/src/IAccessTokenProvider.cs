/*
 * Supplies access tokens: GetAccessTokenAsync takes a minimum remaining validity, and
 * RenewAccessTokenAsync takes the token that was rejected.
 */
namespace Galnevia.Client.Core;

public interface IAccessTokenProvider
{
    ValueTask<string> GetAccessTokenAsync(
        TimeSpan minimumValidity = default,
        CancellationToken cancellationToken = default);

    ValueTask<string> RenewAccessTokenAsync(
        string rejectedToken,
        CancellationToken cancellationToken = default);
}
