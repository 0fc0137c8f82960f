/*
 * Names the phases the service supervisor moves through, from before start to stop or suspension.
 */
namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// The phases of the service state machine.
/// </summary>
public enum SupervisorPhase
{
    NotStarted,
    WaitingForEnrollment,
    WaitingForConsoleSession,
    BackingOff,
    Starting,
    Running,
    Stopping,
    Stopped,
    Suspended,
}
