namespace Galnevia.Client.Core.Vault;

/// <summary>The server reports its vault as off.</summary>
public sealed class VaultOffException(Exception? innerException = null)
    : Exception("The vault is off on this server.", innerException);
