/*
 * Counts restart requests so a scenario can check how many it made.
 */
using Galnevia.Client.ThisPc;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// Records the restart calls instead of restarting the device the scenario
/// runs on.
/// </summary>
internal sealed class RecordingRestart : IPcRestart
{
    /// <summary>How many times the platform was asked to restart.</summary>
    public int Restarts { get; private set; }

    /// <inheritdoc />
    public void RestartSoon()
    {
        // Each call only adds one; no restart is scheduled.
        Restarts++;
    }
}
