/*
 * Session events a supervisor can observe: lock changes, console connects and disconnects, and
 * logons and logoffs.
 */
namespace Galnevia.Host.Runtime.Supervisor;

public enum SupervisorSessionEventKind
{
    Lock = 0,
    Unlock = 1,
    ConsoleConnect = 2,
    ConsoleDisconnect = 3,
    Logon = 4,
    Logoff = 5,
}
