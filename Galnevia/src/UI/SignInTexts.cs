/*
 * The words of the sign-in window while the client asks the server how its users sign in, sends
 * the person to the identity service in the browser and has the server accept the account. The
 * identity service is named by its host, the part of its address a person recognises.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

/// <summary>The texts of the sign-in.</summary>
internal static class SignInTexts
{
    public static string AskingServer => Tr.T("Asking the server how to sign in...");

    public static string BrowserCancelled => Tr.T("The sign-in in the browser was cancelled.");

    /// <summary>What an account without a name is called.</summary>
    public static string UnnamedAccount => Tr.T("your account");

    public static string FinishInBrowser(string host) => Tr.F("Finish signing in at {0} in the browser.", host);

    public static string NotAccepted(string host)
        => Tr.F("The server did not accept the account you signed in with at {0}.", host);

    public static string NotOurIdentityService(string host)
        => Tr.F("This server signs its users in somewhere else than {0}, where Galnevia signs in. Galnevia does not sign in there.", host);

    public static string UnusableIdentityService(string reason)
        => Tr.F("The server names an identity service Galnevia cannot use: {0}", reason);

    /// <summary>The host of the identity service the settings name.</summary>
    public static string IdentityHost(OidcSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return IdentityHost(settings.Issuer);
    }

    /// <summary>The host of an identity service's address; the address itself when it is none.</summary>
    public static string IdentityHost(string issuer)
        => Uri.TryCreate(issuer, UriKind.Absolute, out var address) && address.Host.Length > 0 ? address.Host : issuer;
}
