/*
 * Keeps one session's device entries by entry id, merges the host's status reports into them, and
 * turns them into ordered display lines and spoken notices. The session's events may arrive on
 * another thread, so each handler only forwards its work through the post delegate, and the posted
 * work changes state and raises Changed or Noticed on the window's thread. The constructor seeds
 * the entries from the session's current devices without speaking, Start must then be called once
 * to speak the initial problems and statuses, and later reports are spoken as they arrive.
 * SwitchOff and CloseProgram send requests through the session and record them in _switchedOff and
 * _closing. Later reports and occupant answers read these sets to choose the wording and to clear
 * waiting requests. Dispose unhooks every handler, and all posted work checks _disposed, so
 * nothing is raised afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Sessions;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Redirection;

/// <summary>
/// The device lines of one active session, as the window shows them (64.04b).
///
/// The session's own changes (46.01f) arrive on its thread; the window's lists and texts are
/// built on its own. What this object passes on from the session is handed through <c>post</c>,
/// which brings it onto the window's thread.
/// </summary>
internal sealed class DeviceBoard : IDisposable
{
    private readonly ISessionDevices _session;
    /// <summary>
    /// Null when no devices were lent; then no print notices are heard and _problems is empty.
    /// </summary>
    private readonly LentDevices? _lent;
    /// <summary>
    /// Queues a callback onto the window's thread; every session event goes through it, so the
    /// collections below are only touched there.
    /// </summary>
    private readonly Action<Action> _post;
    /// <summary>
    /// Taken once at construction and never changed, so these are spoken only by Start and are
    /// always shown as problem lines.
    /// </summary>
    private readonly IReadOnlyList<DeviceProblem> _problems;

    /// <summary>What the host announced, by entry, kept for the window's own reading (4.0p).</summary>
    private readonly SortedDictionary<byte, DeviceStatus> _statuses = new();

    /// <summary>The entries the user switched off, as distinct from the ones the host ended (64.04b).</summary>
    private readonly HashSet<byte> _switchedOff = new();

    /// <summary>The entries already spoken about, so each one is spoken about once rather than twice.</summary>
    private readonly HashSet<byte> _announced = new();
    /// <summary>
    /// Once true it is never cleared: Lines collapses to one unsupported line, both Lends
    /// properties turn false, and Announce and AnnounceUse stay silent.
    /// </summary>
    private bool _hostKnowsNoDevices;
    /// <summary>
    /// While true, camera use notices are held back and occupant menus are hidden from the lines.
    /// </summary>
    private bool _paused;
    /// <summary>
    /// Set by SetEnded and never cleared; it makes every later close count as on purpose and
    /// silences camera notices.
    /// </summary>
    private bool _ended;
    private bool _disposed;

    /// <summary>
    /// Raised when the device lines change — after each status the host sent, and when the
    /// session ends. The window rereads <see cref="Lines"/>, <see cref="Any"/> and
    /// <see cref="HasProblem"/> and rebuilds what it shows.
    /// </summary>
    public event Action? Changed;

    /// <summary>A notice about the devices, for the caller to show.</summary>
    public event Action<NoticeKind, string>? Noticed;

    /// <summary>A program the host was asked to end still holds its device: entry, program token and the host's words.</summary>
    public event Action<byte, uint, string>? ProgramStillRunning;

    public DeviceBoard(ISessionDevices session, LentDevices? lent, Action<Action> post)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(post);
        _session = session;
        _lent = lent;
        _post = post;
        // An empty list lets Any, Lines and Start work without null checks when nothing was lent.
        _problems = lent?.Problems ?? Array.Empty<DeviceProblem>();

        session.DeviceStatusChanged += OnStatus;
        session.DeviceOccupantRequestEnded += OnOccupantRequestEnded;
        session.DeviceRedirectionUnsupported += OnUnsupported;
        if (lent is not null) lent.PrintNoticed += OnPrint;

        // Copied without being announced; Start speaks about these entries. Later statuses with
        // the same id overwrite earlier ones, so one status per entry remains.
        foreach (var status in session.Devices) _statuses[status.RedirectId] = status;
        _hostKnowsNoDevices = session.HostKnowsNoDevices;
    }

    /// <summary>Whether there is anything to say about devices at all (4.0p).</summary>
    public bool Any => _hostKnowsNoDevices || _statuses.Count > 0 || _problems.Count > 0;

    /// <summary>Whether anything is wrong, for the window's title asterisks (4.0q, 3.04b).</summary>
    public bool HasProblem => Lines.Any(line => line.Level == DeviceLevel.Problem);

    /// <summary>Whether sound and ending the session hold the entries (4.0j, 4.0m).</summary>
    public bool IsPaused => _paused;

    /// <summary>
    /// Whether the program's <c>Menu_Devices_LendMicrophone</c> is checked (56.0d) — an open
    /// microphone the user switched on, or one the host asked for (46.03).
    /// </summary>
    public bool LendsMicrophone =>
        !_hostKnowsNoDevices
        && _statuses.Values.Any(status => status.Kind == DeviceKind.Microphone && !status.IsFinal);

    /// <summary>
    /// Whether the program's <c>Menu_Devices_PlayWithCam</c> is checked (56.0d) — an open
    /// camera, and not one that is only standing by for a show.
    /// </summary>
    public bool LendsCamera =>
        !_hostKnowsNoDevices
        && _statuses.Values.Any(status => status.Kind == DeviceKind.Camera && !status.IsFinal && !status.IsOnStandby);

    /// <summary>
    /// What the board shows right now: the host's entries and the ones this computer could not
    /// offer, ordered by kind and then by entry (4.0q).
    /// </summary>
    public IReadOnlyList<DeviceLine> Lines
    {
        get
        {
            // When the host knows no devices, the host's entries and the local problems are hidden
            // behind this single problem line.
            if (_hostKnowsNoDevices)
            {
                return new[] { ProblemLine(SessionDeviceTexts.DevicesUnsupported) };
            }

            var lines = new List<DeviceLine>();
            foreach (var status in _statuses.Values) lines.Add(ToLine(status));
            foreach (var problem in _problems)
            {
                // Local problems have no entry id, so they can neither be closed nor offer
                // occupants.
                lines.Add(new DeviceLine(null, problem.Kind, problem.Name, SessionDeviceTexts.DeviceNotMade(problem),
                                         DeviceLevel.Problem, CanSwitchOff: false, Occupants: null));
            }

            var ordered = new List<DeviceLine>();
            // Example: camera entry 2, speaker entry 7 and a speaker problem with no id give
            // speaker 7, then the speaker problem (sorted as 255), then camera 2. OrderBy is
            // stable, so full ties keep their list order.
            ordered.AddRange(lines.OrderBy(line => KindOrder(line.Kind)).ThenBy(line => line.RedirectId ?? byte.MaxValue));
            return ordered;
        }
    }

    /// <summary>
    /// The host's first word, and every local problem — spoken once, when the window asks (4.0b,
    /// 4.0r, 64.04b). Later changes are spoken by <see cref="OnStatus"/> as they happen.
    /// </summary>
    public void Start()
    {
        // Only the unsupported notice is spoken here; the problems and entries stay silent because
        // Lines shows none of them.
        if (_hostKnowsNoDevices)
        {
            Noticed?.Invoke(NoticeKind.Problem, SessionDeviceTexts.DevicesUnsupported);
            Changed?.Invoke();
            return;
        }

        // Problems are spoken only here, because nothing adds to them later.
        foreach (var problem in _problems) Noticed?.Invoke(NoticeKind.Problem, SessionDeviceTexts.DeviceNotMade(problem));
        // The values are copied first so that code reached through Noticed can change _statuses
        // without disturbing this loop.
        foreach (var status in _statuses.Values.ToArray())
        {
            Announce(status);
            // Passing no earlier status makes a camera that is already in use announce itself
            // once.
            AnnounceUse(null, status);
        }

        Changed?.Invoke();
    }

    /// <summary>Sound paused from the hot key (4.0j) — the hold is handed over in one message.</summary>
    public void SetPaused(bool paused)
    {
        // A repeated call with the same value does nothing and raises no Changed.
        if (_paused == paused) return;

        _paused = paused;
        if (!paused)
        {
            // A camera brought out while the hot key held it is announced now the hold ends.
            foreach (var status in _statuses.Values.ToArray()) AnnounceUse(null, status);
        }

        // Raised for both directions, because line texts and occupant menus depend on _paused.
        Changed?.Invoke();
    }

    /// <summary>The call fell off, by either route — after which the host ends every device line (4.0e, 46.12d).</summary>
    public void SetEnded()
    {
        // Runs once only, and raises nothing after disposal.
        if (_disposed || _ended) return;

        // From here on ClosedOnPurpose is true for every entry, so closes reported by the host
        // show as Off and are not spoken.
        _ended = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// Close one entry on this side, <c>Farcall_CloseDevices(_, id, 0)</c> (64.04c). Returns
    /// whether the request went out — from a connection a redirection refuses, nothing does
    /// (46.04). For the program's <c>Farcall_CloseDevices</c>; Devices' menu does not offer it.
    /// </summary>
    public bool SwitchOff(byte redirectId)
    {
        // Unknown entries and entries the host already ended are refused without contacting the
        // session.
        if (_disposed || !_statuses.TryGetValue(redirectId, out var status) || status.IsFinal)
        {
            return false;
        }

        // Marked before the request, so that a close report caused by it already counts as on
        // purpose. Add returns false when the entry was switched off earlier, and then a failed
        // request keeps that older mark.
        var remembered = _switchedOff.Add(redirectId);
        if (!_session.CloseDevice(redirectId))
        {
            // Only a mark made by this call is taken back, so a refused request leaves the entry's
            // wording as it was.
            if (remembered) _switchedOff.Remove(redirectId);
            return false;
        }

        // The session's own view of the entry right after the request; the next announcement
        // is the host's own word.
        foreach (var refreshed in _session.Devices)
        {
            // Only the matching entry is replaced, and without Announce, so the session's interim
            // view changes the line but speaks nothing.
            if (refreshed.RedirectId == redirectId) _statuses[redirectId] = refreshed;
        }

        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Ask the host to end a program occupying one entry — 46.12b/c (64.04c). The host's answer
    /// is raised through <see cref="Noticed"/>; a program that does not yield is also raised
    /// through <see cref="ProgramStillRunning"/>. Returns false, with a notice saying why, when
    /// the request was not sent.
    /// </summary>
    public bool CloseProgram(byte redirectId, OccupyingProgram program, bool force)
    {
        // A null program throws even after disposal, before any other check.
        ArgumentNullException.ThrowIfNull(program);
        if (_disposed)
        {
            return false;
        }

        // The program's token must be among the occupants of a parked entry; otherwise the user is
        // told it is not in the way.
        if (!_statuses.TryGetValue(redirectId, out var status) || !status.IsParked
            || status.Occupants?.Find(program.Token) is null)
        {
            Noticed?.Invoke(NoticeKind.Info, SessionDeviceTexts.ProgramNotInTheWay(program));
            return false;
        }

        // Only one request per entry may wait; _closing is cleared by the host's answer or by a
        // report showing that the entry is no longer parked.
        if (_closing.ContainsKey(redirectId))
        {
            Noticed?.Invoke(NoticeKind.Info, SessionDeviceTexts.RequestIsWaiting(program));
            return false;
        }

        if (!_session.CloseDeviceOccupant(redirectId, program.Token, force))
        {
            Noticed?.Invoke(NoticeKind.Problem, SessionDeviceTexts.RequestNotSent(program));
            return false;
        }

        // Recorded only after the session accepted the send, so a refused send leaves no waiting
        // request behind.
        _closing[redirectId] = program;
        return true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Unhooks exactly the handlers the constructor added; work already posted still runs but
        // returns early on _disposed.
        _session.DeviceStatusChanged -= OnStatus;
        _session.DeviceOccupantRequestEnded -= OnOccupantRequestEnded;
        _session.DeviceRedirectionUnsupported -= OnUnsupported;
        if (_lent is not null) _lent.PrintNoticed -= OnPrint;
    }

    /// <summary>
    /// Only posts; the status is applied later, on the window's thread.
    /// </summary>
    private void OnStatus(DeviceStatus status) => _post(() => Apply(status));

    /// <summary>The host's answer to a request to end a program occupying a device (46.12c, 64.04c).</summary>
    private void OnOccupantRequestEnded(DeviceOccupantResult result) => _post(() => Apply(result));

    private void OnUnsupported(string text)
    {
        _post(() =>
        {
            // Only the first unsupported report is spoken; the host's text is not used.
            if (_disposed || _hostKnowsNoDevices)
            {
                return;
            }

            _hostKnowsNoDevices = true;
            Noticed?.Invoke(NoticeKind.Problem, SessionDeviceTexts.DevicesUnsupported);
            Changed?.Invoke();
        });
    }

    private void OnPrint(PrintNotice notice) => _post(() =>
    {
        if (_disposed) return;
        // A failed print is spoken as a problem; every other print notice is information.
        Noticed?.Invoke(notice.Kind == PrintNoticeKind.Failed ? NoticeKind.Problem : NoticeKind.Info,
                        SessionDeviceTexts.PrintNoticeText(notice));
    });

    private void Apply(DeviceStatus status)
    {
        if (_disposed) return;

        // before stays null for a new entry, which makes AnnounceUse treat a camera in use as
        // newly taken up.
        var before = _statuses.TryGetValue(status.RedirectId, out var previous) ? previous : null;
        if (before is { IsFinal: true } && !status.IsFinal)
        {
            // The host has said this entry is over. Nothing said afterwards reopens it (4.0n).
            return;
        }

        // The announcement ending an occupation settles it for CloseProgram too (46.13).
        _statuses[status.RedirectId] = status;
        // Once the entry is no longer parked, a waiting occupant request is dropped, so
        // CloseProgram may send another.
        if (!status.IsParked) _closing.Remove(status.RedirectId);
        // Announce runs before AnnounceUse, so an occupation or failure notice comes before a
        // camera use notice from the same report.
        Announce(status);
        AnnounceUse(before, status);
        Changed?.Invoke();
    }

    /// <summary>
    /// The open camera in use, spoken on its own with the program's
    /// <c>Text_Device_CameraOn</c>/<c>..._CameraOff</c> (56.0e). Back to standing by is
    /// spoken only when the device was being used before; an occupation ending it is spoken by
    /// <see cref="Announce"/>.
    /// </summary>
    private void AnnounceUse(DeviceStatus? before, DeviceStatus status)
    {
        // Only camera entries are spoken about here. Nothing is said while paused or after the
        // end; SetPaused replays a missed use by passing no earlier status.
        if (_hostKnowsNoDevices || _ended || _paused || status.Kind != DeviceKind.Camera)
        {
            return;
        }

        // Example: earlier in use with an empty By, and now in use with By set, speaks a second
        // time; in use both times with By already set stays silent.
        var wasInUse = before?.IsInUse ?? false;
        if (status.IsInUse)
        {
            // Once per taking up — and once when the program claims the use itself, while it
            // was still unclaimed (56.0e).
            if (!wasInUse || (before!.Demand.By.Length == 0 && status.Demand.By.Length > 0))
            {
                Noticed?.Invoke(NoticeKind.Info, SessionDeviceTexts.CameraOnNotice(status));
            }
        }
        else if (wasInUse && status.IsOnStandby)
        {
            // Leaving use for anything other than standby, such as an end, is left to Announce.
            Noticed?.Invoke(NoticeKind.Info, SessionDeviceTexts.CameraOffNotice);
        }
    }

    /// <summary>
    /// The host's own answer to an occupant request (46.12c, 64.04c): a settled request is spoken
    /// as information, anything else as a problem; a program that did not yield to a request
    /// without force, and still stands, is raised through <see cref="ProgramStillRunning"/>.
    /// </summary>
    private void Apply(DeviceOccupantResult result)
    {
        // Answers arriving after the unsupported report, or after disposal, are dropped without
        // being spoken.
        if (_disposed || _hostKnowsNoDevices)
        {
            return;
        }

        // The waiting request is cleared whatever the answer, so that a new one can be sent.
        _closing.Remove(result.RedirectId);
        // Read from the current entry: the program is still listed among its occupants and can be
        // ended.
        var stillRunning = _statuses.TryGetValue(result.RedirectId, out var current)
            && (current.Occupants?.Find(result.Token)?.CanEnd ?? false);
        // Example: a Down answer to a request without force, for a program still listed with
        // CanEnd, is spoken as information and raised for the caller. The same answer to a forced
        // request is spoken as a problem.
        var stillThere = result is { Status: DeviceOccupantCloseStatus.StillRunning, Force: false } && stillRunning;
        // A Closed or Gone answer counts as settled; a Failed answer is spoken as a problem.
        var settled = result.Status is DeviceOccupantCloseStatus.Closed or DeviceOccupantCloseStatus.Gone;
        Noticed?.Invoke(settled || stillThere ? NoticeKind.Info : NoticeKind.Problem,
                        SessionDeviceTexts.OccupantResultText(result, stillRunning));
        if (stillThere)
        {
            ProgramStillRunning?.Invoke(result.RedirectId, result.Token, result.Text);
        }
    }

    /// <summary>
    /// Speaks about one entry (4.0q, 56.03c): a parked device's occupation, each time what is
    /// said about it (<see cref="SessionDeviceTexts.OccupiedNotice"/>) changes; the device's work
    /// line again once the occupation of a working device ends; and, once per entry, a device
    /// that is worth saying about (<see cref="IsWorthSaying"/>).
    /// </summary>
    private void Announce(DeviceStatus status)
    {
        if (_hostKnowsNoDevices)
        {
            return;
        }

        if (status.IsParked)
        {
            var occupied = SessionDeviceTexts.OccupiedNotice(status);
            // A notice is spoken again only when the occupation text differs from the last one
            // said for this entry; repeated reports with the same text stay silent.
            if (!_occupationSaid.TryGetValue(status.RedirectId, out var said) || said != occupied)
            {
                _occupationSaid[status.RedirectId] = occupied;
                Noticed?.Invoke(NoticeKind.Problem, occupied);
            }

            return;
        }

        // A removed mark means an occupation just ended; the work line is spoken only if the
        // device is now working, worded with the current pause.
        if (_occupationSaid.Remove(status.RedirectId) && status.State == DeviceState.Ready)
        {
            Noticed?.Invoke(NoticeKind.Info, SessionDeviceTexts.DeviceLineText(status, switchedOffByUser: false, _paused));
        }

        // Adding to _announced makes this once per entry for the board's lifetime, even if the
        // entry passes through several states that are worth saying.
        if (!IsWorthSaying(status) || !_announced.Add(status.RedirectId))
        {
            return;
        }

        Noticed?.Invoke(NoticeKind.Problem, SessionDeviceTexts.DeviceLineText(status, switchedOffByUser: false, paused: false));
    }

    /// <summary>
    /// What is spoken about a device on its own (56.03c): one the host terminated, one that died
    /// with a failure code, and one closed other than by this window or the end of the call.
    /// </summary>
    private bool IsWorthSaying(DeviceStatus status) => status.State switch
    {
        DeviceState.Unsupported => true,
        DeviceState.Failed => status.FailureCode != DeviceFailureCode.None,
        DeviceState.Closed => !ClosedOnPurpose(status),
        _ => false,
    };

    /// <summary>
    /// Whether a close came from this window's own <see cref="SwitchOff"/> or from the end of
    /// the call (46.12d, 4.0j).
    /// </summary>
    private bool ClosedOnPurpose(DeviceStatus status) => _ended || _switchedOff.Contains(status.RedirectId);

    private DeviceLine ToLine(DeviceStatus status)
    {
        // Only an explicit switch-off selects the switched-off wording. An entry closed by the end
        // of the call still gets the Off level but keeps its ordinary text.
        var closedOnPurpose = status.State == DeviceState.Closed && _switchedOff.Contains(status.RedirectId);
        // Example: Working on standby is Waiting; Closed after SwitchOff or SetEnded is Off;
        // Terminated, Dead, an unexpected close or a parked Opening is Problem.
        var level = status.State switch
        {
            DeviceState.Offered when status.IsParked => DeviceLevel.Problem,
            DeviceState.Offered or DeviceState.Pending => DeviceLevel.Waiting,
            DeviceState.Ready when status.IsOnStandby => DeviceLevel.Waiting,
            DeviceState.Ready => DeviceLevel.Working,
            DeviceState.Closed when ClosedOnPurpose(status) => DeviceLevel.Off,
            _ => DeviceLevel.Problem,
        };

        // CanClose follows IsFinal, matching what SwitchOff accepts.
        return new DeviceLine(
            status.RedirectId,
            status.Kind,
            status.Name,
            SessionDeviceTexts.DeviceLineText(status, closedOnPurpose, _paused),
            level,
            CanSwitchOff: !status.IsFinal,
            // Pausing puts the occupations on hold (4.0j), so their menu comes back with it.
            Occupants: status.IsParked && !_paused ? status.Occupants : null);
    }

    /// <summary>The single line shown when the host knows no devices (4.0q, 3.04b).</summary>
    private static DeviceLine ProblemLine(string text) => new(null, null, string.Empty, text, DeviceLevel.Problem, CanSwitchOff: false, Occupants: null);

    /// <summary>
    /// The order of the Devices menu's sections (4.0p) — a line of no kind first, then the four
    /// kinds as the program lays them out, and anything of another kind after.
    /// </summary>
    private static int KindOrder(DeviceKind? kind) => kind switch
    {
        null => 0,
        DeviceKind.Speaker => 1,
        DeviceKind.Microphone => 2,
        DeviceKind.Camera => 3,
        DeviceKind.Printer => 4,
        _ => 5,
    };

    /// <summary>
    /// The occupations already spoken about, per entry — telling is once per occupation (4.0r),
    /// not once per report of the still-running device.
    /// </summary>
    private readonly Dictionary<byte, string> _occupationSaid = new();

    /// <summary>The occupant requests of this side waiting for the host's answer, by entry (46.13).</summary>
    private readonly Dictionary<byte, OccupyingProgram> _closing = new();
}
