/*
 * Hyphenated lowercase capability names for hosts, kept as strings, separate from the HostFeatures
 * bits of a session.
 */
namespace Galnevia.Protocol.Signaling;

public static class HostCapabilities
{
    public const string UpdateOnRequest = "update-on-request";

    public const string AskToConnect = "ask-to-connect";

    public const string OpenMode = "open-mode";

    /// <summary>The host understands the SSH fields.</summary>
    public const string AskSsh = "ask-ssh";

    /// <summary>The host understands the trust fields.</summary>
    public const string AskTrust = "ask-trust";
}
