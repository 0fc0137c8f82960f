using Galnevia.Protocol;

namespace Galnevia.Host.Core;

/// <summary>
/// The console session's logged-on account. ByTrust: the account was
/// matched against the trusted set.
/// </summary>
public sealed record SessionGuest(string Account, bool ByTrust);
