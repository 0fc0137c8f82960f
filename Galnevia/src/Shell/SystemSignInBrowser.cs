/*
 * Serves both browser roles with one SystemBrowserLauncher made with the object, passing each
 * address and token straight to it.
 */
using Galnevia.Client.Core;

namespace Galnevia.Client.Shell;

/// <summary>
/// The system's own browser, for browser sign-in.
/// </summary>
internal sealed class SystemSignInBrowser : ISignInBrowser, IBrowserLauncher
{
    private readonly SystemBrowserLauncher _launcher = new();

    /// <inheritdoc />
    public Task OpenAsync(Uri address, CancellationToken cancellationToken)
        => _launcher.OpenAsync(address, cancellationToken);
}
