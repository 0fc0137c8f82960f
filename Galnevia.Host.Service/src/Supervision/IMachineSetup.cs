/*
 * Declares the machine changes that the enroll and secure commands make, nearly each paired with
 * an undo: the software SAS policy, the event source, crash dumps, the display watchdog, the
 * NVIDIA performance preference and the choices step. Most steps return a bool or a result value
 * that the caller can report per step. IsElevated lets a caller check for the needed rights before
 * it tries any of them. QueryDisplayWatchdog reads the current watchdog value back, with null
 * meaning none is set.
 */
using Galnevia.Host.Platform.Graphics;

namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// What the enroll and secure commands change on the machine, hidden behind one
/// interface so the command code can be tested without touching the machine.
/// </summary>
public interface IMachineSetup
{
    /// <summary>Whether the process has the rights these changes need.</summary>
    bool IsElevated { get; }

    /// <summary>Owner-only on the data folder (ACL).</summary>
    void SecureDataDirectory(string dataDirectory);

    /// <summary>
    /// Lets services send Ctrl+Alt+Del.
    /// </summary>
    bool EnableSoftwareSas();

    /// <summary>
    /// Sets the software SAS policy back to its previous value.
    /// </summary>
    bool RestoreSoftwareSas();

    /// <summary>Registers the event source.</summary>
    void RegisterEventSource();

    /// <summary>Removes the event source.</summary>
    void RemoveEventSource();

    /// <summary>
    /// Switches on crash dumps, written below the data directory.
    /// </summary>
    bool EnableCrashDumps(string dataDirectory);

    /// <summary>
    /// Puts the dump settings back.
    /// </summary>
    bool DisableCrashDumps();

    /// <summary>
    /// Sets how long a display driver may stop responding.
    /// </summary>
    bool SetDisplayWatchdog(int seconds);

    /// <summary>
    /// The seconds the watchdog allows, or null when none is set.
    /// </summary>
    int? QueryDisplayWatchdog();

    /// <summary>
    /// Removes the watchdog values again.
    /// </summary>
    bool RemoveDisplayWatchdog();

    /// <summary>
    /// Starts the display driver over.
    /// </summary>
    DisplayDeviceRestart RestartDisplayDevice();

    /// <summary>
    /// Asks the NVIDIA driver to prefer performance for this program.
    /// <paramref name="streamerFileName"/> is the bare name of the streamer.
    /// </summary>
    NvidiaProfileResult PreferGraphicsPerformance(string streamerFileName);

    /// <summary>
    /// Takes the setting back.
    /// </summary>
    NvidiaProfileResult RemoveGraphicsPerformance();

    /// <summary>
    /// Unlike every other change here, this returns nothing, so a caller learns no outcome from it.
    /// </summary>
    void PrepareChoices();
    /// <summary>
    /// Pairs with PrepareChoices the way the other Remove, Restore and Disable members pair with
    /// their setters, and reports the outcome as a bool.
    /// </summary>
    bool RemoveChoices();
}
