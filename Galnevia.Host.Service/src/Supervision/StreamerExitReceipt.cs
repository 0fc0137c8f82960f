namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// What one retirement was supposed to be, and whether it was carried out: the receipt of a streamer's exit.
/// </summary>
/// <param name="Id">The id the launch asked the supervisor for.</param>
/// <param name="ProcessId">The streamer process that must not survive, recorded at the moment it existed.</param>
/// <param name="SessionId">Kept beside the process id because a recycled pid can belong to a different session.</param>
/// <param name="ExitCode">The exit code that was observed for the process.</param>
/// <param name="At">When the retirement happened.</param>
/// <param name="ObservedAt">When the exit arrived, if it has been observed.</param>
public sealed record StreamerExitReceipt(Guid Id, int ProcessId, int SessionId, int ExitCode, DateTimeOffset At,
    DateTimeOffset? ObservedAt = null);
