namespace Galnevia.Client.Core.Vault;
/// <summary>The outcome of a vault sync, with whether the local state changed in this request.</summary>
public readonly record struct VaultSyncResult(VaultSyncOutcome Outcome, bool LocalChanged);
