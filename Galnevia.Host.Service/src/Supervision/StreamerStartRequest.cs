/*
 * What a launcher needs to start one streamer: the executable, its arguments after the mode word,
 * the session it must run in, and the control pipe it is told to connect to.
 */
namespace Galnevia.Host.Service.Supervision;

/// <summary>The start of one streamer in one session.</summary>
public sealed record StreamerStartRequest
{
    /// <param name="executablePath">The program the streamer runs from.</param>
    /// <param name="arguments">Its arguments; the launcher puts the streamer's mode in front.</param>
    /// <param name="session">The Windows session it must run in.</param>
    /// <param name="pipeName">The control pipe it connects to.</param>
    public StreamerStartRequest(string executablePath, IReadOnlyList<string> arguments, int session, string pipeName)
    {
        ArgumentException.ThrowIfNullOrEmpty(executablePath);
        ArgumentNullException.ThrowIfNull(arguments);
        ExecutablePath = executablePath;
        Arguments = arguments;
        SessionId = session;
        PipeName = pipeName;
    }

    /// <summary>The program the streamer runs from.</summary>
    public string ExecutablePath { get; }

    /// <summary>The arguments after the mode word.</summary>
    public IReadOnlyList<string> Arguments { get; }

    /// <summary>The Windows session it runs in.</summary>
    public int SessionId { get; }

    /// <summary>The control pipe it connects to.</summary>
    public string PipeName { get; }
}
