namespace Galnevia.Host.Core;

/// <summary>
/// A Windows account: the name shown, its SID, and its domain.
/// </summary>
/// <param name="Name">The account's name.</param>
/// <param name="Sid">The account's SID, <c>null</c> if none was obtained.</param>
/// <param name="Domain">The account's domain, <c>null</c> if none was given.</param>
public sealed record WindowsAccount(string Name, string? Sid = null, string? Domain = null);
