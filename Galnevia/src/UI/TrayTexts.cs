/*
 * Holds every text the tray icon and the exit prompts show. Each member is a computed property or
 * method that calls Tr again on every read, so the wording follows whatever translation Tr gives
 * at that moment. Fixed sentences go through Tr.T, while sentences with a value use Tr.F with a
 * {0} placeholder.
 */
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

/// <summary>
/// The words around Galnevia's notification-area icon and its menu (Open Galnevia / Exit), and the balloon tip that
/// explains the application is still running behind them. Each is translated through <see cref="Tr"/>.
/// </summary>
internal static class TrayTexts
{
    /// <summary>
    /// Also the menu's first item, which a left click on the icon performs as well.
    /// </summary>
    public static string Open => Tr.T("Open Galnevia");

    /// <summary>
    /// StillRunning names this item as "Exit", so a change to this word has to be made in that
    /// sentence too.
    /// </summary>
    public static string Exit => Tr.T("Exit");

    /// <summary>
    /// The balloon tip, the one time the application notices its window was closed (<c>MainWindow</c>). Names the
    /// icon and its menu in the same words that menu uses.
    /// </summary>
    public static string StillRunning => Tr.T("Galnevia keeps running here. To close it and turn off remote access to this PC, use Exit in the menu of this icon.");

    /// <summary>
    /// The confirmation before exiting while somebody is connected to this PC: their session ends and remote access
    /// to this PC is turned off.
    /// </summary>
    public static string SomebodyIsConnected => Tr.T("Somebody is connected to this PC. Exit Galnevia, end their session and turn off remote access to this PC?");

    /// <summary>
    /// The confirmation before exiting while a session with <paramref name="device"/> is open.
    /// </summary>
    public static string SessionIsOpen(string device) =>
        Tr.F("The session with {0} is open. Exit Galnevia and end it?", device);

    /// <summary>
    /// The message when remote access to this PC could not be turned off, with <paramref name="reason"/>.
    /// </summary>
    public static string TurnOffFailed(string reason) =>
        Tr.F("Galnevia could not turn off remote access to this PC: {0}", reason);

    /// <summary>
    /// The line in the tray's tooltip while this PC is leaving (<c>MainWindow</c>); where it is 128 characters or
    /// longer, the tooltip keeps the plain program name instead.
    /// </summary>
    public static string TurningOff => Tr.T("Galnevia is turning off remote access to this PC...");
}
