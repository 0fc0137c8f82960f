/*
 * Reads the user a token belongs to: TokenUser into a buffer of TokenUserCapacity bytes, whose
 * first field points at the SID inside the same buffer.
 */
using System.Security.Principal;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Security;

namespace Galnevia.Host.Platform.Sessions;

public static partial class ConsoleSession
{
    /// <summary>The SID of the token's user; null when the token does not say.</summary>
    private static unsafe string? TokenUserSid(HANDLE token)
    {
        var buffer = stackalloc byte[TokenUserCapacity];
        uint length;
        if (!PInvoke.GetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenUser, buffer, TokenUserCapacity, &length))
        {
            return null;
        }

        var sid = *(nint*)buffer;
        return sid == 0 ? null : new SecurityIdentifier(sid).Value;
    }
}
