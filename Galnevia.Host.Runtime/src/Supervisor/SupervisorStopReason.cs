/*
 * Why a supervisor stopped: because it was asked to, or because its link was lost.
 */
namespace Galnevia.Host.Runtime.Supervisor;

public enum SupervisorStopReason
{
    Requested = 0,
    LinkLost = 1,
}
