/*
 * Keeps one outcome record per device id for a session and turns the records into a DevicesReport.
 * Offer registers an id, then Answer, Creating and Close update its stage and problem text under
 * one lock. The bool results of Offer, Answer and Creating tell the caller whether an event is
 * new, so repeats return false. Report counts devices that ever opened and lists the current
 * problems in id order.
 */
using System.Linq;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Galnevia.Protocol.Reports;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// Per-device outcomes for one session, summarised in the session's devices report.
/// </summary>
internal sealed class DeviceSessionDiagnostics(SessionId sessionId)
{
    public SessionId SessionId { get; } = sessionId;

    private sealed class Outcome
    {
        public DeviceKind Kind;
        public bool Opened;
        /// <summary>
        /// A new record stays at stage "offered" until an answer sets it to the status name or
        /// Creating sets it to "Creating".
        /// </summary>
        public string Stage = "offered";
        public string? Problem;
        /// <summary>
        /// Holds the last failing status and code, so an identical failure repeated in a row is not
        /// reported as a new transition.
        /// </summary>
        public (DeviceAnswerStatus Status, DeviceFailureCode Code)? LastFailure;
        public bool PendingLogged;
        public bool CreationLogged;

        public Outcome(DeviceKind kind) => Kind = kind;
    }

    private readonly object _gate = new();
    private readonly Dictionary<byte, Outcome> _devices = new();

    /// <summary>
    /// An offer without a usable identifier has nothing to pair answers or closes with later.
    /// </summary>
    public bool Offer(byte id, DeviceKind kind)
    {
        // Rejects id 0 and kinds outside the enum. A duplicate id also returns false and keeps the
        // first record, so a re-offer does not reset its history.
        if (id == 0 || Enum.IsDefined(kind) is false)
            return false;
        lock (_gate) return _devices.TryAdd(id, new Outcome(kind));
    }

    public bool Answer(byte id, DeviceAnswerStatus status, DeviceFailureCode code)
    {
        lock (_gate)
        {
            // Answers for ids that were never offered are dropped.
            if (_devices.TryGetValue(id, out var outcome) is false)
                return false;

            outcome.Stage = status.ToString();
            if (status == DeviceAnswerStatus.Ready)
            {
                // Returns true on the first Ready and on a Ready that follows a problem. Example:
                // ready, failure, ready returns true for both Readys, while ready, ready returns
                // true then false.
                var firstOpen = outcome.Opened is false || outcome.Problem is not null;
                outcome.Opened = true;
                outcome.Problem = null;
                outcome.LastFailure = null;
                return firstOpen;
            }
            if (status == DeviceAnswerStatus.Pending)
            {
                // Pending is transient: only the first one is worth a note.
                var firstNote = outcome.PendingLogged is false;
                outcome.PendingLogged = true;
                return firstNote;
            }

            // Any status other than Ready or Pending counts as a failure and replaces the problem
            // text.
            outcome.Problem = $"device {id} ({outcome.Kind}): answer {status}, code {code}";
            var failure = (Status: status, Code: code);
            // Example: two answers with the same status and code return true, then false, and a
            // change in either returns true again. Ready clears LastFailure, so the same failure
            // after a recovery counts as new.
            var transition = outcome.LastFailure is not { } last
                || last.Status != failure.Status || last.Code != failure.Code;
            outcome.LastFailure = failure;
            return transition;
        }
    }

    /// <summary>
    /// Marks the device as being created. Only the FIRST call returns true, so a slow device
    /// yields exactly one note.
    /// </summary>
    public bool Creating(byte id)
    {
        lock (_gate)
        {
            if (_devices.TryGetValue(id, out var outcome) is false)
                return false;
            outcome.Stage = "Creating";
            var firstNote = outcome.CreationLogged is false;
            outcome.CreationLogged = true;
            return firstNote;
        }
    }

    /// <summary>
    /// The stage a device stopped in (or the one it is in), read under the lock.
    /// </summary>
    public string Stage(byte id)
    {
        // Ids never offered give "unknown" instead of throwing.
        lock (_gate) return _devices.TryGetValue(id, out var outcome) ? outcome.Stage : "unknown";
    }

    public void Close(byte id, DeviceCloseReason reason, DeviceFailureCode code, string source)
    {
        lock (_gate)
        {
            if (_devices.TryGetValue(id, out var outcome) is false)
                return;
            // A failed close records the stage the device had reached. A client close clears the
            // problem, so the device is not listed as failed. Other reasons leave the problem as
            // it was.
            if (reason == DeviceCloseReason.Error)
                outcome.Problem = $"device {id} ({outcome.Kind}): {source} close {reason}, code {code}, stage {outcome.Stage}";
            else if (reason == DeviceCloseReason.Removed)
                outcome.Problem = null;
        }
    }

    public DevicesReport? Report()
    {
        lock (_gate)
        {
            // A session with no offered devices produces no report.
            if (_devices.Count == 0)
                return null;

            // Only records that still hold a problem are listed, ordered by id. The opened count
            // includes devices that later failed, because Opened is never reset.
            string[] failures = [.. _devices.OrderBy(pair => pair.Key).Select(pair => pair.Value.Problem).OfType<string>()];
            return new DevicesReport(_devices.Count, _devices.Values.Count(device => device.Opened), failures.Length, failures);
        }
    }
}
