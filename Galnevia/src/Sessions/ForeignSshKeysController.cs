/*
 * Opens a link session that draws nothing to a remote computer, in order to list and remove SSH
 * keys held under its other accounts. StartAsync connects signalling, then connects a link session
 * with link parameters and a null sink, and checks that the host offers the SSH-key feature before
 * handing out the controller. Any failure during this closes whatever was opened. ListAsync and
 * TakeAwayAsync go straight to the session, and DisposeAsync closes the session and then the
 * signalling link, only once.
 */
using Galnevia.Client.Core;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Sessions;

/// <summary>
/// A link to a host that lists the SSH keys held under its other accounts and takes them away. It stays open
/// until it is disposed.
/// </summary>
internal sealed class ForeignSshKeysController : IForeignSshKeysLink, IAsyncDisposable
{
    private readonly ClientSignaling _signaling;
    private readonly RemoteSession _session;
    private int _disposed;

    private ForeignSshKeysController(ClientSignaling signaling, RemoteSession session)
    {
        _signaling = signaling;
        _session = session;
    }

    /// <summary>
    /// Reaches the endpoint and opens the link on it.
    /// </summary>
    public static async Task<ForeignSshKeysController> StartAsync(SshKeyRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Both start null so that the catch closes only what was actually opened.
        ClientSignaling? signaling = null;
        RemoteSession? session = null;
        try
        {
            signaling = await ClientSignaling.ConnectAsync(
                request.ServerUrl, request.Tokens, request.Identity.PublicKey, request.ClientName,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // A link session never draws, so no purpose, asked key or asking handler carries over.
            var options = (request.Options ?? new RemoteSessionOptions())
                with { Purpose = null, AskedSshKey = null, Asking = null };

            session = await RemoteSession.ConnectAsync(
                    signaling, request.Identity, request.DeviceId,
                    SessionParameters.ForLink(), new SshTunnelController.NullSink(), options, cancellationToken)
                .ConfigureAwait(false);

            // Checked after connecting; for a host without the feature, the catch below closes
            // both the session and the link, and the caller sees this message.
            if (!session.LinkFeatures.HasFlag(LinkFeatures.SshKeys))
                throw new InvalidOperationException(Localization.Tr.T("The PC needs a newer Galnevia to list the keys of other accounts."));

            return new ForeignSshKeysController(signaling, session);
        }
        catch
        {
            // The finally closes the signalling link even when closing the session throws.
            try
            {
                if (session is not null)
                    await session.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                if (signaling is not null)
                    await signaling.DisposeAsync().ConfigureAwait(false);
            }

            throw;
        }
    }

    public Task<SshKeyListResult> ListAsync(CancellationToken cancellationToken)
        => _session.RequestSshKeyListAsync(cancellationToken);

    public Task<SshKeysResult> TakeAwayAsync(SshKeyListEntry entry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Only the entry's user and public key are sent; its other fields play no part.
        return _session.DetachSshKeyAsync(entry.User, entry.PublicKey, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // The same once-only guard as in session disposal; the session is closed before the
        // signalling link it runs over, and the finally closes the link even if closing the
        // session throws.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        try
        {
            await _session.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            await _signaling.DisposeAsync().ConfigureAwait(false);
        }
    }
}
