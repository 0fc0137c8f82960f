/*
 * Abstracts a supervised streamer: its process and session ids, a task that completes with an int
 * on termination, a kill call, and an exit time that defaults to null.
 */
namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// A running streamer process. <see cref="Exited"/> completes when it terminates, from any cause: its
/// own exit, <see cref="Terminate"/>, or Windows closing it.
/// </summary>
public interface IStreamerProcess : IDisposable
{
    int ProcessId { get; }

    int SessionId { get; }

    Task<int> Exited { get; }

    void Terminate();

    DateTimeOffset? ExitedAt => null;
}
