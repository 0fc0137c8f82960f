/*
 * Sets up one SSH session to a PC and owns everything it opens. StartAsync dials signaling, opens
 * a RemoteSession and checks that the link offers tunnels and an SSH server. It then sends a
 * public key to ask for SSH access, opens a loopback listener, records the host key and builds the
 * ready ssh command. The controller holds the signaling, session and listener, and DisposeAsync
 * closes them once in that order. If setup fails, StartAsync closes whatever it had opened in
 * reverse order and rethrows the error.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Ssh;
using Galnevia.Protocol.Session;
using Galnevia.Transport.Tunnels;
using Galnevia.Client.Localization;

namespace Galnevia.Client.Sessions;

/// <summary>
/// One SSH session to a PC over a Galnevia link: the link itself, the SSH
/// access the PC grants, and the local port that ssh connects to.
/// </summary>
internal sealed partial class SshTunnelController : IAsyncDisposable
{
    private readonly ClientSignaling _signaling;
    private readonly RemoteSession _session;
    private readonly TunnelListener _listener;
    /// <summary>
    /// Starts at 0; the first DisposeAsync swaps it to 1, and any later or concurrent call sees 1
    /// and returns.
    /// </summary>
    private int _disposed;

    private SshTunnelController(ClientSignaling signaling, RemoteSession session,
        TunnelListener listener, SshTunnelReady ready)
    {
        _signaling = signaling;
        _session = session;
        _listener = listener;
        Ready = ready;
    }

    public SshTunnelReady Ready { get; }
    public Task<RemoteSessionEnd> Completion => _session.Completion;
    public TunnelStatistics Statistics => _session.TunnelStatistics;
    /// <summary>
    /// Passes straight through to the listener, so setting it replaces the listener's handler.
    /// </summary>
    public Action<TunnelListenerEvent> Event
    {
        get => _listener.Event;
        set => _listener.Event = value;
    }

    /// <summary>
    /// Calls the internal overload with no signaling options.
    /// </summary>
    public static Task<SshTunnelController> StartAsync(
        SshTunnelRequest request, IProgress<string>? progress, CancellationToken cancellationToken) =>
        StartAsync(request, progress, null, cancellationToken);

    internal static async Task<SshTunnelController> StartAsync(
        SshTunnelRequest request,
        IProgress<string>? progress,
        ClientSignalingOptions? signalingOptions,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var boundKey = request.BoundKey;
        // This directory is used both to find or make the public key and to locate known_hosts.
        var sshDirectory = request.SshDirectory ?? SshClientFiles.DefaultDirectory();

        // A request by number goes out with the attached key; without one it
        // is refused before anything is dialed.
        PublicKeyFile? providedKey = request.ByNumber
            ? await Task.Run(() => ReadKeyForNumber(request, sshDirectory),
                cancellationToken).ConfigureAwait(false)
            : null;

        // A failure from here on is reported to the trust observer, and what
        // was opened is closed again.
        ClientSignaling? signaling = null;
        RemoteSession? session = null;
        TunnelListener? listener = null;
        // The key read above happens before this block, so a refusal there is not reported to the
        // trust observer and leaves nothing to close.
        try
        {
            progress?.Report(
                Tr.F("Linking to {0}...", request.DeviceName));
            signaling = await ClientSignaling.ConnectAsync(
                request.ServerUrl, request.Tokens, request.Identity.PublicKey,
                request.ClientName, signalingOptions, cancellationToken)
                .ConfigureAwait(false);

            // `with` makes a changed copy, so request.Options keeps its own values.
            var options = request.Options ?? new RemoteSessionOptions();
            if (request.ByNumber)
            {
                options = options with { Purpose = "ssh", Asking = request.Asking };
            }

            session = await RemoteSession.ConnectAsync(
                signaling, request.Identity, request.DeviceId,
                SessionParameters.ForLink(), new NullSink(),
                options, cancellationToken).ConfigureAwait(false);
            // Ready is reported before the feature checks, so a PC lacking tunnels or SSH gets
            // this call and then Refused from the catch.
            TrustObservation.Ready(request.ObserveTrust, session.ByTrust, session.Completion);
            if ((session.LinkFeatures & LinkFeatures.Tunnels) == 0)
            {
                throw new InvalidOperationException(
                    Tr.T("The PC takes no tunnel: tunnels are off there, or its Galnevia is of an older version."));
            }
            if ((session.LinkFeatures & LinkFeatures.SshOfThisPc) == 0)
            {
                throw new InvalidOperationException(
                    Tr.T("The PC has no SSH server: its Galnevia could not start one, or is of an older version."));
            }

            progress?.Report(Tr.T("Asking for SSH access..."));
            var notes = new List<string>();
            // This applies only outside by-number requests, which ReadKeyForNumber already
            // checked. A bound key whose private file has vanished is dropped, so ssh falls back
            // to its default key and the note says why.
            if (!request.ByNumber && boundKey is not null && !File.Exists(boundKey.PrivateKeyPath))
            {
                notes.Add(Tr.F(
                    "the file of the key {0} is gone from this PC, so the key from .ssh was used",
                    boundKey.Name));
                boundKey = null;
            }
            // A by-number request sends the key that was already read. Otherwise a bound key gives
            // a PublicKeyFile built from its public path and an empty string. With no bound key,
            // FindOrMakePublicKey searches sshDirectory.
            var providedPublicKey = providedKey ?? (boundKey is not null
                ? new PublicKeyFile(boundKey.PublicKeyPath, string.Empty, null)
                : await Task.Run(
                    () => SshClientFiles.FindOrMakePublicKey(null, sshDirectory),
                    cancellationToken).ConfigureAwait(false));
            // The user asked for is the bound key's User, or an empty string when no key is bound.
            var access = await session.ConnectSshAccess(
                boundKey?.User ?? string.Empty, providedPublicKey.Line,
                cancellationToken).ConfigureAwait(false);
            if (!access.IsOpen)
            {
                throw new InvalidOperationException(
                    access.Text.Length == 0
                        ? Tr.T("The PC refused SSH access.")
                        : Tr.F("The PC refused SSH access: {0}", Tr.T(access.Text)));
            }
            // For a by-number request, an open answer is not enough: the PC must also mark the key
            // Authorized.
            if (request.ByNumber && !access.Access!.Value.Flags.HasFlag(SshAccessFlags.KeyInstalled))
            {
                throw new InvalidOperationException(Tr.F(
                    "Your key is not attached to {0}: attach it in the card of the PC first; the person at the PC is asked.",
                    request.DeviceName));
            }

            progress?.Report(Tr.T("Opening the local port..."));
            listener = Listen(session, request.PreferredPort);
            // The port is read back from the listener, so after a fallback or a preferred port of
            // 0, the command and known_hosts use the port actually bound.
            var port = listener.LocalEndPoint.Port;

            var sshAccess = access.Access!.Value;
            var login = sshAccess.User;
            if (providedPublicKey.Note is { } note)
            {
                notes.Add(Tr.F(
                    "{0}; ssh will ask for the password of the Windows account",
                    Tr.T(note)));
            }

            // The PC's host key is recorded in known_hosts under the local
            // port's name, so ssh does not ask about it on the first connection.
            string? knownHostsFile = null;
            if (sshAccess.HostKey.Length == 0)
            {
                notes.Add(Tr.T("the PC did not name the host key of its server; ssh will ask about it the first time"));
            }
            else
            {
                try
                {
                    var knownHosts = SshClientFiles.KnownHostsPath(sshDirectory);
                    SshClientFiles.UpsertKnownHost(
                        knownHosts, $"[127.0.0.1]:{port}", sshAccess.HostKey);
                    knownHostsFile = knownHosts;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException
                    or ArgumentException)
                {
                    // Not worth the session: the user is only asked once.
                    notes.Add(Tr.F(
                        "known_hosts could not be written ({0}); ssh will ask about the host key the first time",
                        error.Message));
                }
            }

            var readyCommand = boundKey is null
                ? $"ssh -p {port} {login}@127.0.0.1"
                : $"ssh -i \"{boundKey.PrivateKeyPath}\" -p {port} {login}@127.0.0.1";

            // The key path is the bound key's public path, else the sent key's path only if the PC
            // marked it Authorized. Each note gets a capital first letter and a period, and the
            // notes are joined by spaces. For example, "a b" and "c d" become "A b. C d.".
            var ready = new SshTunnelReady(
                readyCommand, login, port,
                boundKey?.PublicKeyPath ?? (sshAccess.Flags.HasFlag(SshAccessFlags.KeyInstalled)
                    ? providedPublicKey.Path : null),
                knownHostsFile,
                notes.Count == 0 ? null : string.Join(" ", notes.Select(
                    n => char.ToUpperInvariant(n[0]) + n.Substring(1) + ".")),
                boundKey?.Name,
                request.ByNumber && !session.ByTrust);
            return new SshTunnelController(signaling, session, listener, ready);
        }
        catch (Exception error)
        {
            // The trust observer hears of the failure, and whatever was opened
            // is closed in reverse order before the error goes on.
            TrustObservation.Refused(request.ObserveTrust, error);
            // Reverse order of opening: listener, then session, then signaling.
            if (listener is not null) await listener.DisposeAsync().ConfigureAwait(false);
            if (session is not null) await session.DisposeAsync().ConfigureAwait(false);
            if (signaling is not null) await signaling.DisposeAsync().ConfigureAwait(false);
            // Rethrows the caught error with its original stack trace. The throw below never runs,
            // but it gives the method an end on this path without a return value.
            ExceptionDispatchInfo.Capture(error).Throw();
            throw;
        }
    }

    /// <summary>
    /// The public key a request by number is sent with: the attached key's,
    /// whose files must be on this PC.
    /// </summary>
    private static PublicKeyFile ReadKeyForNumber(SshTunnelRequest request, string sshDirectory)
    {
        // Both the private and the public key file must exist before the key is read.
        if (request.BoundKey is { } bound
            && File.Exists(bound.PrivateKeyPath)
            && File.Exists(bound.PublicKeyPath))
        {
            try
            {
                return SshClientFiles.FindOrMakePublicKey(bound.PublicKeyPath, sshDirectory);
            }
            catch (SshClientFileException error) when (error.InnerException is FileNotFoundException
                or DirectoryNotFoundException)
            {
                // The key's file is gone: handled as if no key were attached.
            }
        }

        throw new InvalidOperationException(Tr.F(
            "Attach a key to {0} first: the person at the PC is asked about it.",
            request.DeviceName));
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call gets past this line, even when two calls race.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // The listener closes first, so no new local connection can enter a session that is
        // closing.
        await _listener.DisposeAsync().ConfigureAwait(false);
        // Tunnels belong to the session and the session to the signaling,
        // so they close in that order.
        await _session.DisposeAsync().ConfigureAwait(false);
        await _signaling.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Listens on loopback at the preferred port; when that port is taken,
    /// on any free one. A preferred port of 0 already means any free port.
    /// </summary>
    private static TunnelListener Listen(RemoteSession session, int preferredPort)
    {
        // For example, with preferred port 2222 already taken, binding throws SocketException and
        // the retry on port 0 lets the system pick a free port.
        try
        {
            return session.ListenForTunnels(new IPEndPoint(
                IPAddress.Loopback, preferredPort));
        }
        catch (SocketException) when (preferredPort != 0)
        {
            return session.ListenForTunnels(new IPEndPoint(IPAddress.Loopback, 0));
        }
    }
}
