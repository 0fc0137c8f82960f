/*
 * Refusal messages for storing vault items. The 96-character id rule and the 500-item cap appear
 * here only as text. Stale answers an item that changed on the server in the meantime.
 */
namespace Galnevia.Protocol.Rest;

/// <summary>Why the server refused to store an item of the vault.</summary>
public static class VaultErrors
{
    public const string Off = "The vault is off on this server.";
    public const string BadId = "An item of the vault has an id of at most 96 letters, digits, dots, dashes and underscores.";
    public const string BadKind = "The kind of the item is not one the vault knows, or not the one it has.";
    public const string BadData = "The data of an item of the vault is a JSON object.";
    public const string Stale = "The item changed on the server meanwhile.";
    public const string Full = "The vault holds 500 items at most.";
}
