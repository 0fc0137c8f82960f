/*
 * Hands an absolute http or https address to the operating system's browser and returns without
 * waiting for it. OpenAsync checks the address and cancellation, detects the platform and builds a
 * start description for it. Windows uses shell execution, while other systems launch open or
 * xdg-open directly with the address as a single argument.
 */
using System.Diagnostics;

namespace Galnevia.Client.Core;

public sealed class SystemBrowserLauncher : IBrowserLauncher
{
    public Task OpenAsync(Uri address, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Relative addresses and every other scheme are refused before anything is started, so
        // only web addresses reach the shell or the opener.
        if (!address.IsAbsoluteUri || (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("Only http and https addresses are opened in the browser.", nameof(address));
        }

        // Cancellation is observed only before launch; once the process starts there is nothing
        // left to cancel.
        cancellationToken.ThrowIfCancellationRequested();

        var startInfo = StartInfo(address, CurrentPlatform);
        // Disposing the Process object does not stop the launched program, and a null result from
        // Start passes through using without error.
        using var process = Process.Start(startInfo);

        // Completes once the handoff has been made, not once the user signs in.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Mac Catalyst counts as Apple, and any system that is neither Windows nor Apple is treated as
    /// Unix and gets xdg-open.
    /// </summary>
    internal static BrowserPlatform CurrentPlatform =>
        OperatingSystem.IsWindows()
            ? BrowserPlatform.Windows
            : OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst()
                ? BrowserPlatform.Apple
                : BrowserPlatform.Unix;

    internal static ProcessStartInfo StartInfo(Uri address, BrowserPlatform platform) => platform switch
    {
        // The shell owns the path, the document handler, and quoting.
        BrowserPlatform.Windows => new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true },

        // No shell here: the URL is one argument, whatever its contents.
        _ => new ProcessStartInfo(platform == BrowserPlatform.Apple ? "/usr/bin/open" : "xdg-open")
        {
            UseShellExecute = false,
            ArgumentList = { address.AbsoluteUri },
        },
    };
}
