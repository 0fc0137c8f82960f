/*
 * Turns a typed server address into an absolute http or https URI with no query or fragment, and
 * maps a failure to a single localized message for the sign-in form.
 */
using System;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

// The sign-in window's check of a typed server address. Kept here, outside the window, so
// the address check has one place and the window names what to do with its result.
internal static class SignInValidation
{
    // http or https with a host, trailing slash trimmed; a missing scheme is added as http.
    // Any other scheme is refused, and a query or fragment is dropped.
    public static bool TryNormalizeServerUrl(string? text, out Uri? url)
    {
        url = null;
        // Null and whitespace-only input both end up empty and are refused.
        var raw = (text ?? string.Empty).Trim();
        if (raw.Length == 0)
        {
            return false;
        }
        if (!raw.Contains("://", StringComparison.Ordinal))
        {
            raw = "http://" + raw;
        }
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || string.IsNullOrEmpty(uri.Host))
        {
            return false;
        }
        url = new Uri(uri.GetLeftPart(UriPartial.Path).TrimEnd('/'));
        return true;
    }

    // An invalid address reads the same message everywhere it is shown.
    public static string? ValidateServer(string? serverUrl)
    {
        // Null means the address is valid.
        return TryNormalizeServerUrl(serverUrl, out _)
            ? null
            : Tr.T("Enter the address of the Galnevia server, for example https://galnevia.example.");
    }
}
