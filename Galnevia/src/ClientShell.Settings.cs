/*
 * The settings of this window as they are kept now, for the checks that read what the shell
 * changed in them.
 */
using Galnevia.Client.Settings;

namespace Galnevia.Client;

internal sealed partial class ClientShell
{
    /// <summary>The settings this shell keeps in client.json, as they are now.</summary>
    internal ClientSettings Settings => _settings;
}
