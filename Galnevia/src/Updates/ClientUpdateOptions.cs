/*
 * Holds the settings that tune update checks, retry waits, download stalls, server listening and
 * pausing while the display is off. Each setting has a default and can be set only at
 * initialization.
 */
using Galnevia.Client.Core;

namespace Galnevia.Client.Updates;

/// <summary>
/// Options that change how the updater behaves.
/// </summary>
internal sealed class ClientUpdateOptions
{
    /// <summary>How often the client asks for a newer build. 30 minutes.</summary>
    public TimeSpan CheckEvery { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>The first wait after a failed attempt: a minute.</summary>
    public TimeSpan FirstRetry { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>The longest wait.</summary>
    public TimeSpan LongestRetry { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>How long a download may stall: a minute.</summary>
    public TimeSpan DownloadStall { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Enabled by default.</summary>
    public bool ListenToServer { get; init; } = true;

    public UpdateLog? Log { get; init; }

    /// <summary>Whether the display is on; always true by default.</summary>
    public Func<bool> DisplayOn { get; init; } = () => true;

    /// <summary>How often a paused updater looks again: fifteen seconds.</summary>
    public TimeSpan DisplayPoll { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Kept as a TimeProvider so that a different clock can be supplied in place of
    /// TimeProvider.System.
    /// </summary>
    public TimeProvider Time { get; init; } = TimeProvider.System;

    /// <summary>The HTTP client's handler.</summary>
    public System.Net.Http.HttpMessageHandler? Handler { get; init; }

    public string? BackgroundArgument { get; init; }
}
