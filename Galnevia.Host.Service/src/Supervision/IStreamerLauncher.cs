/*
 * Starts the streamer for one session from a request and returns its process.
 */
namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// Anything that can run the streamer for a session: the service itself, or a fake
/// in tests.
/// </summary>
public interface IStreamerLauncher
{
    IStreamerProcess Start(StreamerStartRequest request);
}
