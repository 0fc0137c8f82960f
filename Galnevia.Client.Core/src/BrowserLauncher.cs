/*
 * Opens an address in a browser; an internal enum names three platform families.
 */
namespace Galnevia.Client.Core;

internal enum BrowserPlatform
{
    Windows,

    Apple,

    Unix,
}

public interface IBrowserLauncher
{
    Task OpenAsync(Uri address, CancellationToken cancellationToken);
}
