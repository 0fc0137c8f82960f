/*
 * How OidcTokenProvider renews: how early, how often it retries and within what budget, how long a
 * failure is remembered, and how many token requests it sends in a rolling window.
 */
namespace Galnevia.Client.Core;

/// <summary>Renewal behaviour of an <see cref="OidcTokenProvider"/>; the defaults suit an interactive client.</summary>
public sealed record OidcTokenProviderOptions
{
    /// <summary>How long before its expiry an access token is renewed.</summary>
    public TimeSpan RefreshBefore { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>The pauses between the attempts of one renewal; empty for a single attempt.</summary>
    public IReadOnlyList<TimeSpan> RetryDelays { get; init; } = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)];

    /// <summary>The whole budget of one renewal, retries and waits included.</summary>
    public TimeSpan RefreshTimeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>How long a failed renewal is handed to later callers instead of a new attempt.</summary>
    public TimeSpan FailureCooldown { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>The most token requests sent within one <see cref="RequestWindow"/>.</summary>
    public int MaxRequestsPerWindow { get; init; } = 3;

    /// <summary>The rolling window <see cref="MaxRequestsPerWindow"/> counts in.</summary>
    public TimeSpan RequestWindow { get; init; } = TimeSpan.FromSeconds(60);
}
