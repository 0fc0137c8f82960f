/*
 * Declares the contract for asking the person at this PC whether a connection may go ahead,
 * together with the possible answers and the kinds of connection asked about.
 */
namespace Galnevia.Host.Runtime;

/// <summary>What the person at this PC answered when asked to let a connection in.</summary>
public enum AskAnswer
{
    Allowed = 0,
    Declined = 1,
    NotAnswered = 2,
    NobodySignedIn = 3,
    Unavailable = 4,
    AllowedAccount = 5,
}

/// <summary>What kind of connection is being asked about.</summary>
public enum ConnectAskKind
{
    Desktop = 0,
    Ssh = 1,
    SshKey = 2,
    Trust = 3,
}

/// <summary>Asks the person at this PC whether a connection may go ahead.</summary>
public interface IConnectAsker
{
    Task<AskAnswer> AskAsync(ConnectAsk ask, CancellationToken cancellationToken);
}
