/*
 * The lab's pointer check: a session window over a made-up host with one 1920x1080 monitor, shown
 * for the given time, which captures the mouse as a real session does. In the second quarter of
 * the time the made-up host hides its pointer. Twice a second a line says where the pointer of this
 * PC is and what would have gone to the host since the line before; the end says how many of each.
 * It takes the real pointer of this PC, so it is not for a PC somebody is working at.
 */
using System.Drawing;
using System.Windows.Forms;
using Galnevia.Client.Core;
using Galnevia.Client.Layout;
using Galnevia.Client.SelfCheck;
using Galnevia.Client.Sessions;
using Galnevia.Protocol.Session;

namespace Galnevia.Client;

/// <summary>The pointer of this PC in a session window, for the lab: <c>--pointer-check &lt;seconds&gt;</c>.</summary>
internal static class PointerCheck
{
    /// <summary>The made-up host's one monitor.</summary>
    private static readonly StartedMonitor[] Monitors = [new StartedMonitor(0, 1920, 1080)];

    /// <summary>How often a line is written.</summary>
    private static readonly TimeSpan Every = TimeSpan.FromMilliseconds(500);

    /// <summary>Shows the window for <paramref name="seconds"/> and writes what happened; 0 once it ran, 1 when no window could be planned.</summary>
    public static int Run(TextWriter output, double seconds)
    {
        ArgumentNullException.ThrowIfNull(output);
        var length = TimeSpan.FromSeconds(Math.Max(0, seconds));
        if (!LayoutPlanner.TryPlan(new ConnectOptions { Layout = LayoutChoice.Single1080p }, new SystemScreens().GetScreens(),
                out var plan, out var error) || plan is null)
        {
            output.WriteLine("pointer check: no session window can be planned here: " + error);
            return 1;
        }

        var host = new FakeClientSession(Monitors);
        host.Raise(RemoteSessionState.Active);
        host.RaisePointer(new PointerState(Shown: true, MonitorId: 0, X: 960, Y: 540));
        using var controller = new SessionController(host, new FrameRouter(), plan, "Pointer check", new SessionControllerOptions
        {
            Target = "the made-up host",
        });
        controller.Start();
        output.WriteLine($"pointer check: {length.TotalSeconds:0.#} s; the host hides its pointer from {length.TotalSeconds / 4:0.#} s to {length.TotalSeconds / 2:0.#} s; Ctrl+Alt+Shift+M works throughout");

        var clock = System.Diagnostics.Stopwatch.StartNew();
        var nextLine = Every;
        var sent = 0;
        var hidden = false;
        while (clock.Elapsed < length && !controller.IsFinished)
        {
            Application.DoEvents();
            // The second quarter: the host's pointer is hidden, as in a game that draws its own.
            var hide = clock.Elapsed >= length / 4 && clock.Elapsed < length / 2;
            if (hide != hidden)
            {
                hidden = hide;
                host.RaisePointer(new PointerState(Shown: !hide, MonitorId: 0, X: 960, Y: 540));
                output.WriteLine($"{clock.Elapsed.TotalSeconds,6:0.0} s  the host's pointer is {(hide ? "hidden" : "shown")}");
            }

            if (clock.Elapsed >= nextLine)
            {
                nextLine += Every;
                var events = host.Events;
                var fresh = events.Skip(sent).ToArray();
                sent = events.Count;
                Point at = Cursor.Position;
                output.WriteLine($"{clock.Elapsed.TotalSeconds,6:0.0} s  pointer of this PC at {at.X},{at.Y}; to the host: "
                    + (fresh.Length == 0 ? "nothing" : string.Join(", ", Summarize(fresh))));
            }

            Thread.Sleep(5);
        }

        controller.Dispose();
        var all = host.Events;
        output.WriteLine("pointer check done: " + (all.Count == 0 ? "nothing went to the host" : string.Join(", ", Summarize(all))));
        return 0;
    }

    /// <summary>The commands by their kind, counted: "abs ×12, button ×2".</summary>
    private static IEnumerable<string> Summarize(IEnumerable<string> events)
        => events.GroupBy(line => line.Split(' ')[0]).Select(kind => $"{kind.Key} ×{kind.Count()}");
}
