/*
 * The state of the fake session: the monitors it was made with, the host features a test gives it,
 * the last pointer and shape, and what the controller handed it (yield answers, sign-ins, lock
 * keys). It starts Active, the way a session is when its windows come up.
 */
using Galnevia.Client.Core;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.SelfCheck;

internal sealed partial class FakeClientSession
{
    /// <summary>The state Raise last wrote; Active until a test says otherwise.</summary>
    private RemoteSessionStateChange _current = new(RemoteSessionState.Active, EndReason.None, string.Empty);

    /// <summary>Completed by the first end Raise reports.</summary>
    private readonly TaskCompletionSource<RemoteSessionEnd> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>A session over the given monitors, the source monitor first.</summary>
    public FakeClientSession(params StartedMonitor[] monitors) => Monitors = monitors;

    public IReadOnlyList<StartedMonitor> Monitors { get; }

    /// <summary>The features the test says the host has; null while they are not known.</summary>
    public HostFeatures? Host { get; init; }

    public PointerState? Pointer { get; private set; }

    public PointerShapeMessage? PointerShape { get; private set; }

    /// <summary>Every yield answer given, in order; lock the list to read it.</summary>
    public List<bool> YieldAnswers { get; } = [];

    /// <summary>Every sign-in to Windows asked for, in order.</summary>
    public List<FakeSignIn> SignIns { get; } = [];

    /// <summary>What the host answers to a sign-in; the test completes it.</summary>
    public TaskCompletionSource<WindowsSignInStatus> SignInAnswer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The lock keys sent to the host, in order.</summary>
    public List<KeyboardIndicatorsMessage> Indicators { get; } = [];

    /// <summary>Whether the session was disposed.</summary>
    public bool Disposed { get; private set; }
}
