/*
 * Wraps the Service Control Manager calls by service name: query the state, install, uninstall
 * with a bounded stop wait, and start once.
 */
namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// The few things Service Control manager answers: state, registration, one start.
/// Nothing else talks to SCM, which keeps the service I/O readable.
/// </summary>
public interface IServiceRegistrar
{
    ServiceRunState Query(string name);
    bool Install(ServiceRegistration registration);
    bool Uninstall(string name, TimeSpan stopTimeout);
    void Start(string name);
}
