/*
 * What ITokenStore.Load found: a status, and the stored tokens when the status is Loaded.
 */
namespace Galnevia.Client.Core;

/// <summary>The outcome of loading the stored sign-in.</summary>
/// <param name="Status">What was found.</param>
/// <param name="Tokens">The stored tokens; set only with <see cref="TokenLoadStatus.Loaded"/>.</param>
public sealed record TokenLoadResult(TokenLoadStatus Status, OidcTokens? Tokens);
