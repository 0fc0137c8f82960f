/*
 * Bundles a connection's inputs into SessionRequest and turns one request into a live
 * IClientSession. CoreSessionConnector holds what stays the same for every connection: the
 * account, identity, client name, clipboard, this device's id and a keyboard-layout factory. On
 * each ConnectAsync it combines them with the request and passes everything to
 * CoreClientSession.ConnectAsync.
 */
using System;

using Galnevia.Client.Core;

using Galnevia.Client.Core.Devices;

using Galnevia.Client.Layout;

using Galnevia.Client.Sessions;

using Galnevia.Transport.Clipboard;

namespace Galnevia.Client.Shell;

/// <summary>
/// Everything one connection is asked for, bundled - the PC, the sizes to
/// say to the remote PC, where its frames go, and the choices made for them.
/// 
/// It is one thing rather than six values on a method's signature, so a
/// request cannot be built one value short.
/// </summary>
internal sealed record SessionRequest(
    string DeviceId,
    ConnectPlan Plan,
    IFrameSink Frames,
    RemoteSessionOptions Options,
    DeviceRedirectionOptions Devices,
    bool Clipboard);

/// <summary>
/// Establishes a session through the Client.Core client session.
/// </summary>
internal sealed class CoreSessionConnector : ISessionConnector
{
    private readonly ShellAccount _account;
    private readonly ClientIdentity _identity;
    private readonly string _clientName;
    private readonly ISystemClipboard? _clipboard;
    private readonly string? _thisDevice;
    private readonly Func<CancellationToken, Task<IKeyboardLayoutSource?>>? _keyboard;

    public CoreSessionConnector(
        ShellAccount account,
        ClientIdentity identity,
        string clientName,
        ISystemClipboard? clipboard = null,
        string? thisDevice = null,
        Func<CancellationToken, Task<IKeyboardLayoutSource?>>? keyboard = null)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(identity);
        // An empty client name is rejected as well as a null one. The clipboard, thisDevice and
        // keyboard may all be null.
        ArgumentException.ThrowIfNullOrEmpty(clientName);
        _account = account;
        _identity = identity;
        _clientName = clientName;
        _clipboard = clipboard;
        _thisDevice = thisDevice;
        _keyboard = keyboard;
    }

    public async Task<IClientSession> ConnectAsync(
        SessionRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The keyboard-layout source is fetched anew for each connection, before connecting, with
        // the same token. Without a factory it is null.
        var keyboard = _keyboard is null ? null : await _keyboard(cancellationToken).ConfigureAwait(false);

        // The clipboard is handed over only when the request asks for it. The account's server
        // address and tokens are read at this moment rather than at construction.
        return await CoreClientSession.ConnectAsync(
            _account.ServerUrl,
            _account.Tokens,
            _identity,
            _clientName,
            request.DeviceId,
            request.Plan,
            request.Frames,
            cancellationToken,
            request.Options,
            request.Devices,
            request.Clipboard ? _clipboard : null,
            _thisDevice,
            keyboard)
            .ConfigureAwait(false);
    }
}
