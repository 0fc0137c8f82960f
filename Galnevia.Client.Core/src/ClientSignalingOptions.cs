/*
 * Holds the default timings and the verifier for the client's attach flow. It is a record with
 * init-only properties, so a caller can copy it with a with expression and override only the
 * values it needs.
 */
namespace Galnevia.Client.Core;

// Tunable attach timings for the client, so tests can use short timeouts where
// production uses appropriately conservative ones.
public sealed record ClientSignalingOptions
{
    /// <summary>
    /// All timeouts are TimeSpan values that a test may shorten in a copy.
    /// </summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan WelcomeTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan PingAfterSilence { get; init; } = TimeSpan.FromSeconds(15);
    /// <summary>
    /// The defaults put the drop threshold at three times the ping threshold.
    /// </summary>
    public TimeSpan DropAfterSilence { get; init; } = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Ten seconds by default, the same as the connect and welcome timeouts.
    /// </summary>
    public TimeSpan TokenRefreshTimeout { get; init; } = TimeSpan.FromSeconds(10);

    // How long a freshly issued session token is asked to remain valid. Long
    // enough that a session survives well past its first refresh, short
    // enough that a stale token does not stay usable for long.
    public TimeSpan SessionTokenValidity { get; init; } = TimeSpan.FromMinutes(2);

    // Our own registration, so the host will not broker us to ourselves.
    public string? ThisDevice { get; init; }

    // The built-in verifier unless a test overrides it.
    public Galnevia.Crypto.Tickets.TicketVerifier TicketVerifier
        { get; init; } = Galnevia.Crypto.Tickets.TicketVerifier.BuiltIn;
}
