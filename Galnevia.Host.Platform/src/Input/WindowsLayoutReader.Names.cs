/*
 * The name a registered layout is shown by, read from its "Layout Text" value under the Keyboard
 * Layouts key.
 */
using Microsoft.Win32;

namespace Galnevia.Host.Platform.Input;

public sealed partial class WindowsLayoutReader
{
    /// <inheritdoc/>
    public string? DisplayName(string klid)
    {
        if (!IsKlid(klid))
        {
            return null;
        }

        try
        {
            using RegistryKey? layouts = OpenLayouts();
            using RegistryKey? key = layouts?.OpenSubKey(klid);
            return key?.GetValue("Layout Text") is string { Length: > 0 } text ? text : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
