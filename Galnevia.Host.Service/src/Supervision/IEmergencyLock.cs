/*
 * Locks the given session within the timeout and returns a bool outcome.
 */
namespace Galnevia.Host.Service.Supervision;

public interface IEmergencyLock
{
    Task<bool> LockAsync(int sessionId, TimeSpan timeout);
}
