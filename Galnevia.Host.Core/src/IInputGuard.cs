namespace Galnevia.Host.Core;

/// <summary>
/// Installs and removes the OS-level input guard: <c>BlockInput</c> during clipboard
/// operations (long interruptions the user must not race), an absolute-coordinate raw-input mouse
/// (QEMU <c>usb-tablet</c>) during ordinary sessions, and the low-level keyboard hook that
/// consults the local-activity detector on every keystroke while holding the
/// requery-authoritative modifier working set.
/// </summary>
/// <remarks>
/// The mouse mode is per call: during Pointer relative mode, the host hook keeps absorbing hardware
/// mouse so warp remains relative-only, while the active-window pointer watch runs beside it and injects
/// transient relative motion from WINDOW_INPUT only. The mode does not change Block's transition semantics.
/// </remarks>
public interface IInputGuard
{
    /// <summary>Installs or removes the mouse/keyboard hooks for the requested mode with transition-safe semantics.</summary>
    ValueTask<StepResult> SetModeAsync(InputGuardMode mode, CancellationToken cancellationToken);

    /// <summary>Returns true when a blocking keyboard transition is immediately imminent or pending.</summary>
    public bool BlindWithin(TimeSpan window) => false;
}

/// <summary>
/// The active window's pointer sampler. It delivers exact dense monotone (sequence-1, sequence) windows and
/// reports all non-delivery reasons except age-driven gaps, including endpoint retention, dispatch failure,
/// live-session rejection, overflow, changing CLIP_CAPS, and raw frames or resize actions that arrive before
/// cursor state is visible. Every listed reason's closing events are statistics-only provisional tags that
/// avoid broadcasting a guest-specific reason and carry prior value unchanged; the terminal reason follows as the
/// returned value or throw/stop side effect. Additionally it names a fifth reason, UNKNOWN, for an implementation
/// fault caught by self-consistency checks rather than delivered as a valid guest input. Age-driven gaps remain
/// internally measured and advance the boundary without sending another event; internal endpoint retention is
/// reported through <see cref="WindowStatistics"/> and turns a later failed send into fail closed. Watch
/// creation, test subscribers, and pointer read/extraction faults are documented construction/statistics side
/// paths; only the delivery callback can complete across sessions.
/// </summary>
public interface IPointerWatch
{
    /// <summary>Nonblocking during an active session: an unavailable OS timer returns with the session Failed.</summary>
    void Start();

    /// <summary>Idempotent wait to terminal state without receiving an <see cref="ObjectDisposedException"/>.</summary>
    void Stop();

    /// <summary>
    /// Cumulative pointer-watch statistics. Default implementations report null; the Windows
    /// watch overrides it as the diagnostics source consumed by the session state machine.
    /// </summary>
    public PointerWindowStatistics? WindowStatistics => null;
}

/// <summary>
/// Cumulative pointer-watch statistics. Counters never reset. All counters are signed 64-bit
/// values; release builds wrap on domain-wide overflow while Windows timer sample ticks remain the time base.
/// WITHIN_WINDOW is pure terminal coverage with no bit: one observed sample dependency from termination to
/// its windows' closing. CLIP_UNKNOWN is clip-authority coverage. UNKNOWN counts a native success-contract breach
/// collapsed into the public SESSION_FAILED reason. Unknown overflow never overwrites a newer reason; if none is present, the first reason is UNKNOWN.
/// </summary>
/// <param name="InsideCaptured">Measured by the probe to establish the reason vocabulary; never drives a decision.</param>
/// <param name="InsideFree">Measured by the probe to establish the reason vocabulary; never drives a decision.</param>
/// <param name="OutsideCaptured">Measured by the probe to establish the reason vocabulary; never drives a decision.</param>
/// <param name="OutsideFree">Measured by the probe to establish the reason vocabulary; never drives a decision.</param>
/// <param name="Watch">Include only guest-authorized EXCLUSIVE observations from an active terminal review; unauthorized or stale observations advance the boundary without adding an attributed watch unit.</param>
/// <param name="WithinWindow">Measured by the probe to establish the reason vocabulary; never drives a decision.</param>
/// <param name="ClipUnknown">Measured by the probe to establish the reason vocabulary; never drives a decision.</param>
/// <param name="Unknown">Implementation faults caught by self-consistency checks before a valid guest input is delivered; wire-identical to OS_POINTER_SYNTHESIS_FAILED and declared explicitly for export audit symmetry.</param>
public sealed record PointerWindowStatistics(
    long Watch,
    long InsideFree = 0,
    long InsideCaptured = 0,
    long OutsideFree = 0,
    long OutsideCaptured = 0,
    long WithinWindow = 0,
    long ClipUnknown = 0,
    long Unknown = 0);
