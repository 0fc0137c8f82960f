namespace Galnevia.Client.ThisPc;

/// <summary>This PC's intervals, ticking on <see cref="ThisPcServices.Clock"/>.</summary>
internal sealed record ThisPcTiming
{
    /// <summary>
    /// How long This PC waits for a parent's session to register after the switcher opens it
    /// before saying the parent had left. Long enough for a user with the password prompt and
    /// autologin disabled, to whom the sign-in prompt looks exactly like a failure.
    /// </summary>
    public TimeSpan OnlineWait { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>How often the wait asks the session service again.</summary>
    public TimeSpan OnlinePoll { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long the page lingers on green before closing behind the desktop that has taken
    /// over: the colour is what says the parent is up, for that length and no longer.
    /// </summary>
    public TimeSpan SuccessLinger { get; init; } = TimeSpan.FromMilliseconds(1200);

    /// <summary>
    /// How long the page keeps trying after a change by another process before saying it
    /// stopped: the change and the write it is made of arrive one after the other.
    /// </summary>
    public TimeSpan FixGrace { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How often a failed change is tried again while the page is open.</summary>
    public TimeSpan FixRetry { get; init; } = TimeSpan.FromMinutes(10);
}
