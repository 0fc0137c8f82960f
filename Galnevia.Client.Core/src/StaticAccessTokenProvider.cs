/*
 * Supplies one access token, fixed at construction, for every request, and offers no renewal. Its
 * text form never shows the token.
 */
namespace Galnevia.Client.Core;

/// <summary>A fixed, trusted access token for a session with no grant behind it.</summary>
public sealed class StaticAccessTokenProvider : IAccessTokenProvider
{
    private readonly string _accessToken;

    /// <summary>
    /// This provider performs no check: the caller vouches for the token.
    /// </summary>
    public StaticAccessTokenProvider(string accessToken)
    {
        // Null or empty tokens are refused here, so GetAccessTokenAsync never hands out an empty
        // string.
        ArgumentException.ThrowIfNullOrEmpty(accessToken);
        _accessToken = accessToken;
    }

    /// <summary>
    /// The minimum validity and the cancellation token are ignored; the same token is returned at
    /// once, whatever lifetime is asked for.
    /// </summary>
    public ValueTask<string> GetAccessTokenAsync(TimeSpan minimumValidity = default, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(_accessToken);

    /// <summary>There is nowhere to renew to: the credential the caller holds is the only one.</summary>
    public ValueTask<string?> RenewAccessTokenAsync(string rejectedToken, CancellationToken cancellationToken = default) => ValueTask.FromResult<string?>(null);

    /// <summary>Deliberately names nothing about the credential, so it is safe to log.</summary>
    public override string ToString() => nameof(StaticAccessTokenProvider);
}
