using Galnevia.Host.Runtime.Supervisor;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Service.Supervision;

/// <summary>What the control pipe reports to the service thread: the connection's lifecycle, what it
/// hears back from the streamer, and the client's requests. These cross from the control pipe's
/// reader thread onto the service thread, so they are immutable values.</summary>
public abstract record ControlPipeEvent
{
    /// <summary>The admin client connected.</summary>
    public sealed record ClientConnected : ControlPipeEvent;

    /// <summary>The admin client is gone.</summary>
    public sealed record ClientDisconnected : ControlPipeEvent;

    /// <summary>One beat of what the streamer is, as its own declaration, stamped when it arrived.</summary>
    public sealed record Heartbeat(string State, long Timestamp) : ControlPipeEvent;

    /// <summary>One beat of what the streamer is being: a <see cref="StreamerPulse"/> with the time it arrived.</summary>
    public sealed record Pulse(StreamerPulse Facts, long Timestamp) : ControlPipeEvent;

    /// <summary>A request for the service to inject one CTRL_SAS on the client's behalf.</summary>
    public sealed record SasRequested() : ControlPipeEvent;

    /// <summary>A request for the service to run an update check.</summary>
    public sealed record UpdateRequested() : ControlPipeEvent;

    /// <summary>The streamer's proof of life, naming it by identity.</summary>
    public sealed record Presence(string Id) : ControlPipeEvent;

    /// <summary>A line the streamer printed, forwarded with its level.</summary>
    public sealed record StreamerLog(LogLevel Level, string Message) : ControlPipeEvent;

    /// <summary>A keyboard layout table to install; <paramref name="Request"/> echoes in the reply.</summary>
    public sealed record KeyboardInstall(uint Request, byte[] Table) : ControlPipeEvent;

    /// <summary>The reply to <see cref="KeyboardInstall"/>, carrying the request it answers and the KLID.</summary>
    public sealed record KeyboardRelease(uint Request, string Klid) : ControlPipeEvent;
}
