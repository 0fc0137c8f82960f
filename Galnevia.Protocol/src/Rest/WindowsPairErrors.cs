/*
 * Holds the refusal text for a pairing request whose nonce or sidHash is not 32 bytes.
 */
namespace Galnevia.Protocol.Rest;

public static class WindowsPairErrors
{
    public const string BadRequest = "nonce and sidHash must each be 32 bytes in standard base64.";
}
