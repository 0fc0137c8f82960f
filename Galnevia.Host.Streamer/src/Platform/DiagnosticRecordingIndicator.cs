/*
 * Shows that a diagnostic recording is running, with a local way to stop it. In PC Mode it goes
 * through the placard delegate. In Quick Session it uses a session panel whose Stop button calls
 * stop and whose closing calls lost. The short constructor wires the delegates to a fresh display
 * query, the placard adapter and the input guard, while the long one takes them directly. Show
 * checks Available itself and throws when it is false, so callers ask Available first.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Displays;
using Galnevia.Host.Runtime;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Shows that a diagnostic recording is running, with a local way to stop it. PC Mode uses the
/// placard; Quick Session uses the session panel, which must be excluded from capture.
/// </summary>
internal sealed class DiagnosticRecordingIndicator : IDiagnosticRecordingIndicator
{
    private readonly Func<ISessionPanelWindow> _createPanel;
    private readonly Func<bool> _physicalPrimary;
    private readonly Func<bool> _physicalPlacard;
    private readonly Func<bool> _guarded;
    private readonly Func<string, string, Action, IDisposable> _showPlacard;
    private readonly bool _russian;

    public DiagnosticRecordingIndicator(Func<ISessionPanelWindow> createPanel, Func<bool> physicalPrimary,
        Func<bool> physicalPlacard, Func<bool> guarded, Func<string, string, Action, IDisposable> showPlacard,
        bool russian)
    {
        _createPanel = createPanel;
        _physicalPrimary = physicalPrimary;
        _physicalPlacard = physicalPlacard;
        _guarded = guarded;
        _showPlacard = showPlacard;
        _russian = russian;
    }

    /// <summary>
    /// PC Mode needs the guard not to be blind within the last 250 ms and a placard that can show
    /// recording. Quick Session reads the display configuration anew on every check.
    /// </summary>
    public DiagnosticRecordingIndicator(PlacardAdapter placard, IInputGuard guard) : this(
        SessionPanelWindow.ForRecording,
        () => PhysicalPrimary(DisplayConfig.Query(false).Targets),
        placard.CanShowRecording,
        () => !guard.BlindWithin(TimeSpan.FromMilliseconds(250)),
        placard.ShowRecording, PlacardAdapter.SpeaksRussian)
    {
    }

    /// <summary>True when a non-virtual primary display with a non-empty size is present.</summary>
    internal static bool PhysicalPrimary(IReadOnlyList<DisplayTarget> targets) =>
        targets.Any(target => !target.IsVirtual && target.Primary && target.Width > 0 && target.Height > 0);

    public bool Available(SessionMode mode) => mode switch
    {
        SessionMode.Hidden => _guarded() && _physicalPlacard(),
        SessionMode.Open => _physicalPrimary(),
        _ => false,
    };

    public IDisposable Show(SessionMode mode, byte seconds, Action stop, Action lost)
    {
        if (!Available(mode))
        {
            throw new InvalidOperationException("No visible recording indicator with a local stop action.");
        }

        string title = _russian
            ? $"Запись экрана и звука · до {seconds} с"
            : $"Screen and audio recording · up to {seconds} s";

        if (mode == SessionMode.Hidden)
        {
            string detail = _russian
                ? "Щёлкните мышью, чтобы остановить запись. Enter — вход на ПК."
                : "Click the mouse to stop recording. Press Enter to sign in here.";
            // The placard gets the title, the detail and lost. The handle it returns is what the
            // caller disposes to end the indicator.
            return _showPlacard(title, detail, lost);
        }

        var panel = _createPanel();
        panel.DisconnectClicked += _ => stop();
        panel.Closed += _ => lost();
        try
        {
            panel.Show(() => title, _russian ? "Стоп" : "Stop");
            // A panel that is visible to capture would show up in the recording, so it is refused
            // after being shown.
            if (!panel.ExcludedFromCapture)
            {
                throw new InvalidOperationException("Recording panel was not excluded from capture.");
            }
            return panel;
        }
        catch
        {
            // Any failure, the capture check included, disposes the panel before rethrowing. The
            // caller therefore gets either a shown, excluded panel or an exception.
            panel.Dispose();
            throw;
        }
    }
}
