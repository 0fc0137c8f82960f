using Galnevia.Client.Core;

namespace Galnevia.Client.Sessions;

/// <summary>What to reach over SSH: the server to sign in with, the device to
/// reach, the port to listen on, and the options that shape both ends.
/// Bundles what a tunnel run would otherwise take one parameter each, and
/// reads far better at a call site that sets most of the fields by name.</summary>
internal sealed record SshTunnelRequest(
    Uri ServerUrl,
    IAccessTokenProvider Tokens,
    ClientIdentity Identity,
    string ClientName,
    string? DeviceId,
    string? DeviceName,
    RemoteSessionOptions? Options = null,
    string? SshDirectory = null,
    int PreferredPort = 2222,
    SshBoundKey? BoundKey = null,
    bool ByNumber = false,
    Action<TimeSpan>? Asking = null,
    Action<bool>? ObserveTrust = null);

/// <summary>A key the host already authorised and answers to: its name on the
/// host, where we keep its private half, its public half, and the identity the
/// host knows it by.</summary>
internal sealed record SshBoundKey(string Name, string PrivateKeyPath, string PublicKeyPath, string User);

/// <summary>Everything needed to connect once the tunnel is up: the command to
/// run, the user, the port, the key and known-hosts files, a note for the
/// user, and optionally the key's name and whether only one connection is
/// allowed.</summary>
internal sealed record SshTunnelReady(
    string Command,
    string User,
    int Port,
    string KeyFile,
    string KnownHostsFile,
    string Note,
    string? KeyName = null,
    bool OneConnection = false);
