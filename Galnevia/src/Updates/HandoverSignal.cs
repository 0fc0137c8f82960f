/*
 * The word a copy that was started to take over these windows gives once its window is up: a named
 * event in the logon session, whose name the starting copy passes in the started one's
 * environment. The started copy takes the name out of its environment, so what it starts in turn
 * does not get it, and sets the event; the starting copy waits for the event, or for the started
 * process to end, or for its time to run out.
 */
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;

namespace Galnevia.Client.Updates;

/// <summary>The signal of one hand-over.</summary>
internal sealed class HandoverSignal : IDisposable
{
    /// <summary>The environment variable the name travels in.</summary>
    public const string Variable = "GALNEVIA_HANDOVER_SIGNAL";

    /// <summary>What every name of this program begins with; a name that does not is nobody's to answer.</summary>
    private const string Prefix = @"Local\Galnevia.Handover.";

    private readonly EventWaitHandle _event;

    private HandoverSignal(string name)
    {
        Name = name;
        _event = new EventWaitHandle(false, EventResetMode.ManualReset, name);
    }

    /// <summary>The event's name.</summary>
    public string Name { get; }

    /// <summary>A new signal, with a name no other hand-over has.</summary>
    public static HandoverSignal Create() => new(Prefix + Guid.NewGuid().ToString("N"));

    /// <summary>Gives the started process the name.</summary>
    public void PassTo(ProcessStartInfo start)
    {
        ArgumentNullException.ThrowIfNull(start);
        start.Environment[Variable] = Name;
    }

    /// <summary>
    /// The name this process was given, or null; it is taken out of the environment either way, so a process
    /// this one starts does not answer it too.
    /// </summary>
    public static string? Received()
    {
        var name = Environment.GetEnvironmentVariable(Variable);
        Environment.SetEnvironmentVariable(Variable, null);
        return name is not null && name.StartsWith(Prefix, StringComparison.Ordinal) && name.Length > Prefix.Length
            ? name
            : null;
    }

    /// <summary>Tells the copy that waits that this one's window is up. A signal nobody waits for any more is let be.</summary>
    public static void Say(string? name)
    {
        if (name is null || !name.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return;
        }

        if (EventWaitHandle.TryOpenExisting(name, out var signal))
        {
            using (signal)
            {
                signal.Set();
            }
        }
    }

    /// <summary>Waits for the word of the started process, its end, or the time.</summary>
    public WindowHandover WaitFor(Process process, TimeSpan wait)
    {
        ArgumentNullException.ThrowIfNull(process);
        using var ended = new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(process.Handle, ownsHandle: false) };
        return WaitHandle.WaitAny([_event, ended], wait) switch
        {
            0 => WindowHandover.Shown,
            1 => WindowHandover.Ended,
            _ => WindowHandover.StillStarting,
        };
    }

    public void Dispose() => _event.Dispose();
}
