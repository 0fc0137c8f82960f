namespace Galnevia.Transport.Tunnels;

/// <summary>What the tunnel listener took hold of.</summary>
public enum TunnelListenerEventKind
{
    /// <summary>A tunnel was taken on.</summary>
    Accepted,

    /// <summary>A tunnel was taken on and is now open.</summary>
    Opened,

    /// <summary>A tunnel was not taken on.</summary>
    Refused,
}
