/*
 * What the client application is started with beside its state directory: what this run does
 * (windows or none, the tray, a connection to make at once), the parts it may be given in place
 * of the real ones (screens, device catalogues, the login store, the SSH link, the HTTP handler),
 * and the timings of its watches. Every member is optional; unset means the program's own.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Layout;
using Galnevia.Client.Redirection;
using Galnevia.Client.Settings;
using Galnevia.Client.Shell;
using Galnevia.Client.ThisPc;
using Galnevia.Client.Updates;
using Galnevia.Updates;

namespace Galnevia.Client;

/// <summary>How a <see cref="ClientShell"/> runs.</summary>
internal sealed class ClientShellOptions
{
    /// <summary>Whether windows are shown at all; false runs the shell with no window on the screen.</summary>
    public bool ShowWindows { get; init; } = true;

    /// <summary>Start in the tray with no window on the screen, as Windows' sign-in start does.</summary>
    public bool StartInTray { get; init; }

    /// <summary>The id of a device of the account to connect to as soon as the list is there.</summary>
    public string? ConnectOnStart { get; init; }

    /// <summary>Preparing this PC for remote access; null makes no offer.</summary>
    public ThisPcServices? ThisPc { get; init; }

    /// <summary>Starts this program again for a restart the settings asked for; true when the new one is on its way.</summary>
    public Func<bool>? Restart { get; init; }

    /// <summary>The server of this build in place of the built-in one; empty for none.</summary>
    public string? BuiltInServerUrl { get; init; }

    /// <summary>The issuer of the own identity service, in place of the program's.</summary>
    public string? IdentityIssuer { get; init; }

    /// <summary>How the browser sign-in is made (the browser, the identity service's handler, its time).</summary>
    public OidcAuthenticationOptions? Identity { get; init; }

    /// <summary>The handler of every HTTP request of the server and the updates; null for the network.</summary>
    public HttpMessageHandler? HttpHandler { get; init; }

    /// <summary>Who signs the builds the update accepts; null for the built-in keys.</summary>
    public UpdateVerifier? BuildVerifier { get; init; }

    /// <summary>How often the running windows ask for a newer build; zero or less never.</summary>
    public TimeSpan? SelfUpdateEvery { get; init; }

    /// <summary>The screens of this PC in place of Windows' own.</summary>
    public ILocalScreens? Screens { get; init; }

    /// <summary>The devices of this PC in place of Windows' own.</summary>
    public IDeviceCatalogues? Catalogues { get; init; }

    /// <summary>The options every remote session, tunnel and trust request starts from.</summary>
    public RemoteSessionOptions? SessionOptions { get; init; }

    /// <summary>The timings of the update of a remote PC before a connection.</summary>
    public RemotePcUpdateTiming? RemoteUpdate { get; init; }

    /// <summary>The store of Windows logins in place of the credential store of Windows.</summary>
    public IWindowsLoginStore? Logins { get; init; }

    /// <summary>The link that adds and removes SSH keys on the remote PCs, in place of the sessions'.</summary>
    public ISshKeyLink? SshKeys { get; init; }

    /// <summary>Where the SSH keys of this PC are kept, in place of the user's folder.</summary>
    public string? SshKeyFolder { get; init; }

    /// <summary>How often detachments still owed to PCs that were away are tried again.</summary>
    public TimeSpan? SshFlushEvery { get; init; }

    /// <summary>The exchange with the account's vault.</summary>
    public VaultOptions? Vault { get; init; }
}
