namespace Galnevia.Host.Platform.Camera;

/// <summary>Tunes a <see cref="VirtualCameraRegistration"/>.</summary>
public sealed record VirtualCameraOptions
{
    /// <summary>
    /// Whether the sink is published in the session namespace.
    /// </summary>
    public bool UseSessionNamespace { get; init; }

    /// <summary>How long publishing the sink may take before the start is a timeout.</summary>
    public TimeSpan StartTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long withdrawing the sink may take before the stop is a timeout.</summary>
    public TimeSpan StopTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>The clock the registration uses. <see langword="null"/> uses the system clock.</summary>
    public TimeProvider? Clock { get; init; }

    /// <summary>Where progress and any error are logged.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>How frames are carried from this host to the filter.</summary>
    public VirtualCameraKind Kind { get; init; } = VirtualCameraKind.MediaFoundation;

    /// <summary>
    /// Gives where the filter reads the latest frame from. <see langword="null"/> is the default.
    /// </summary>
    public Func<string?>? ReaderSource { get; init; }

    /// <summary>How often the reader source is consulted.</summary>
    public TimeSpan ReaderRefresh { get; init; } = TimeSpan.FromSeconds(1);
}
