/*
 * The browser a browser sign-in opens its address in. SystemSignInBrowser opens the system's own.
 */
namespace Galnevia.Client.Shell;

/// <summary>Opens the identity service's sign-in page for the person.</summary>
internal interface ISignInBrowser
{
    /// <summary>Opens <paramref name="address"/> in the browser.</summary>
    Task OpenAsync(Uri address, CancellationToken cancellationToken);
}
