/*
 * Reason texts for signaling refusals. Almost every value is a full English sentence, and several
 * of them tell the reader to try again later or in a minute. The texts for a PC that is too old
 * cover three separate cases: asking to connect, SSH and trust.
 */
namespace Galnevia.Protocol.Signaling;

public static class SignalingReasons
{
    public const string AccessTokenExpired = "The access token has expired.";
    /// <summary>
    /// Same wording as AddedPcErrors.NoSuchPc, but the two are separate constants, so changing one
    /// leaves the other as it is.
    /// </summary>
    public const string UnknownNumber = "No PC has this number.";
    public const string CannotAsk = "The PC cannot ask whether to let you in: it needs a newer Galnevia.";
    public const string CannotAskSsh = "The PC cannot ask about SSH: it needs a newer Galnevia.";
    public const string CannotAskTrust = "The PC cannot be asked for trust: it needs a newer Galnevia.";
    public const string TrustOff = "The PC gives no trust: its owner turned it off.";
    public const string TrustAskedRecently = "The person at the PC was asked for trust a short while ago: try again later.";
    public const string TrustOwnPc = "This PC is of your account: it needs no trust.";
    public const string TrustFull = "The PC trusts as many accounts as it can.";
    public const string SshUnavailable = "SSH by number is not available on this PC: ask its owner.";
    public const string SshByNumberOff = "SSH by number is turned off on the PC.";
    public const string NoSshServer = "The PC has no SSH server.";
    public const string SshAdmin = "SSH by number does not lead to an administrator of the PC.";
    public const string SshAccountName = "The Windows account at the PC has a name SSH by number cannot use.";
    public const string SshNoKey = "The PC has no key of yours: attach one first.";
    public const string ScreenNotShown = "The PC does not show its screen: only an account it trusts connects to it. Ask its owner for trust.";
    public const string Declined = "The person at the PC declined the connection.";
    public const string NotAnswered = "Nobody at the PC answered in time.";
    public const string NobodySignedIn = "Nobody is signed in at the PC to allow the connection.";
    public const string Locked = "The PC is locked: nobody at it can allow the connection.";
    public const string Busy = "The PC is busy with another connection.";
    public const string AskFailed = "The PC could not ask the person at it.";
    public const string Kept = "The PC is in use, and whoever uses it did not give it up.";
    public const string AskedRecently = "The person at the PC was asked a moment ago: try again in a minute.";
    public const string TooManyNumbers = "Too many requests by number: try again in a minute.";
    /// <summary>
    /// Unlike the sentences above, this value is a short lowercase code, like the other string
    /// constants of the protocol.
    /// </summary>
    public const string UpdateRequired = "update-required";
}
