/*
 * The Shell's own shell-link object, created by its class id; StartMenuShortcut reaches it through
 * IShellLinkW and IPersistFile.
 */
using System.Runtime.InteropServices;

namespace Galnevia.Client.ThisPc;

internal sealed partial class StartMenuShortcut
{
    /// <summary>The ShellLink coclass (CLSID_ShellLink).</summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }
}
