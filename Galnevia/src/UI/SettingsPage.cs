/*
 * Seven pages are listed; Connection comes first, so it is the default value.
 */
namespace Galnevia.Client.UI;

/// <summary>
/// The pages the settings window has.
/// </summary>
internal enum SettingsPage
{
    Connection,
    Logins,
    SshKeys,
    Shortcuts,
    Language,
    Graphics,
    About
}
