/*
 * Holds the state of one device the client declared and manages the cancellation that its creation
 * work runs under. BeginCreation makes a source linked to the session token. CancelCreation passes
 * that source to DeviceScope.CancelInBackground, and EndCreation disposes it; all three touch the
 * field under one lock. Matches compares a re-offer with the stored original offer, and
 * CreationDone exposes a completion source whose continuations run asynchronously.
 */
using System.Threading;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>One device slot the client declared for this session.</summary>
internal sealed class DeviceSlot
{
    /// <summary>
    /// Awaiters of CreationDone are not run inline on whichever thread completes it.
    /// </summary>
    private readonly TaskCompletionSource _creationDone = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _creationGate = new();
    private CancellationTokenSource? _creation;
    private volatile bool _removed;

    public DeviceSlot(byte redirectId, DeviceKind kind, string displayName, byte[] answerParameters)
    {
        RedirectId = redirectId;
        Kind = kind;
        DisplayName = displayName;
        AnswerParameters = answerParameters;
    }

    public byte RedirectId { get; }
    public DeviceKind Kind { get; }

    /// <summary>The client's parameters exactly as offered; re-offers compare against them.</summary>
    public DeviceOfferMessage OriginalOffer { get; set; } = null!;

    /// <summary>
    /// Returns false while OriginalOffer is still unset. Otherwise the kind, flags, name (ordinal,
    /// so case-sensitive) and parameter bytes must all be equal.
    /// </summary>
    public bool Matches(DeviceOfferMessage offer) =>
        OriginalOffer is { } prior
        && prior.Kind == offer.Kind
        && prior.Flags == offer.Flags
        && string.Equals(prior.Name, offer.Name, StringComparison.Ordinal)
        && prior.Parameters.Span.SequenceEqual(offer.Parameters.Span);

    public string DisplayName { get; }
    public byte[] AnswerParameters { get; }
    public CameraAnswerParameters? Camera { get; init; }
    public PrinterOfferParameters? Printer { get; init; }

    public DeviceState State { get; set; }
    public DeviceRelay? Relay { get; set; }

    /// <summary>
    /// The client closed this device: work for it must not be acted on afterwards.
    /// </summary>
    public bool Removed
    {
        get => _removed;
        set => _removed = value;
    }

    /// <summary>
    /// Starts the cancellation that creation work for this device runs under — a child of the
    /// session's cancellation.
    /// </summary>
    public CancellationToken BeginCreation(CancellationToken sessionToken)
    {
        lock (_creationGate)
        {
            // The source is linked to sessionToken, so cancelling the session also cancels this
            // creation.
            _creation = CancellationTokenSource.CreateLinkedTokenSource(sessionToken);
            return _creation.Token;
        }
    }

    // Off the caller's thread: cancelling inline would run the source's callbacks on whatever
    // thread got here.
    public void CancelCreation()
    {
        CancellationTokenSource? creation;
        lock (_creationGate) creation = _creation;
        // When no creation is running (never begun, or already ended) nothing is cancelled.
        if (creation is not null)
            DeviceScope.CancelInBackground(creation);
    }

    /// <summary>
    /// Disposing and clearing under the same lock means a later CancelCreation finds nothing. A
    /// source disposed after being queued is caught inside CancelInBackground.
    /// </summary>
    public void EndCreation() { lock (_creationGate) { _creation?.Dispose(); _creation = null; } }
    public TaskCompletionSource CreationDone => _creationDone;
}
