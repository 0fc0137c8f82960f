namespace Galnevia.Host.Runtime;

/// <summary>Contains cumulative rejection and overflow counters for the remote-session link.</summary>
public readonly record struct RemoteSessionLinkStatistics(
    long SessionsAccepted,
    long AuthenticationFailures,
    long RefusedHandshakes,
    long MessagesDropped,
    long MessagesIgnored = 0,
    long ReliableOverflows = 0,
    long ControlOverflows = 0,
    long UnacknowledgedEnds = 0);
