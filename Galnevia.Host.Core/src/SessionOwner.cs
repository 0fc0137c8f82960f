using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Core;

/// <summary>Who a remote session is acting as. Present only when a user intentionally opens a
/// guest remote session; a console-only session carries none.</summary>
/// <param name="Account">The guest account's name.</param>
/// <param name="AccountKey">The account key the guest session drives, if any.</param>
public sealed record SessionOwner(string Account, string? AccountKey);
