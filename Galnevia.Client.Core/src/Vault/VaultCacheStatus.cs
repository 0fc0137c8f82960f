/*
 * State of the local vault cache: absent, present but unreadable, or loaded.
 */
namespace Galnevia.Client.Core.Vault;

public enum VaultCacheStatus
{
    Missing,

    Unreadable,

    Ok,
}
