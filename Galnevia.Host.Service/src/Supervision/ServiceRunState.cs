/*
 * The service state that IServiceRegistrar.Query and IStoppableService.State both report.
 */
namespace Galnevia.Host.Service.Supervision;

public enum ServiceRunState
{
    NotInstalled,
    Stopped,
    StartPending,
    Running,
    StopPending,
    Other,
}
