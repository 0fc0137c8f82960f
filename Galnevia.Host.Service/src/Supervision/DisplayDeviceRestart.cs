/*
 * The three outcomes RestartDisplayDevice can return: not installed, restarted, or restart needed.
 */
namespace Galnevia.Host.Service.Supervision;

public enum DisplayDeviceRestart
{
    NotInstalled,
    Restarted,
    RestartNeeded,
}
