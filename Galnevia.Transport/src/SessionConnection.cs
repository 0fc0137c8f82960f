namespace Galnevia.Transport;

/// <summary>
/// How a session connection reaches its peer.
/// </summary>
public enum ConnectionPath
{
    /// <summary>Straight to the peer.</summary>
    Direct,

    /// <summary>Through a relay.</summary>
    Relay,
}

/// <summary>
/// What took a session connection down.
/// </summary>
public enum SessionDisconnectReason
{
    /// <summary>The peer closed it, gracefully or erroneously.</summary>
    RemoteClosed,

    /// <summary>The peer stopped answering for too long.</summary>
    Timeout,

    /// <summary>The network failed.</summary>
    NetworkError,

    /// <summary>Anything else.</summary>
    Other,
}

/// <summary>
/// Why a session connection could not be made.
/// </summary>
public enum SessionConnectError
{
    /// <summary>Nothing answered.</summary>
    Timeout,

    /// <summary>The session's cryptography could not be agreed.</summary>
    Rejected,

    /// <summary>The address could not be used.</summary>
    SocketError,

    /// <summary>It was connecting and the transport went away instead.</summary>
    ConnectionLost,
}

/// <summary>
/// Takes a channel from an arrived, decrypted session message.
/// </summary>
public delegate void SessionMessageHandler(byte channel, ReadOnlySpan<byte> payload);
