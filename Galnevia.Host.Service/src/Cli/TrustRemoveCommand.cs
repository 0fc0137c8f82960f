using Galnevia.Host.Core;

namespace Galnevia.Host.Service.Cli;

/// <summary>Takes an account, or one device of an account, off the trusted list.</summary>
/// <param name="Selection">The row the operator read off the list, or the prefix of the hex account key.</param>
/// <param name="Scope">`device` or `account`, or null when a row is named.</param>
/// <param name="ClientPrefix">The prefix of the client key when a single device is meant, otherwise null.</param>
/// <param name="Yes">Skips the confirmation.</param>
internal sealed record TrustRemoveCommand(string DataDirectory, string Selection, string Scope, string ClientPrefix, bool Yes) : TrustRequest(DataDirectory);
