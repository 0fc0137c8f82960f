/*
 * Holds the host's signalling settings as an immutable record. Callers override the init-only
 * defaults with an object initializer or a with-expression. AppVersion's default is computed from
 * the running program each time an instance is built.
 */
using System.Reflection;
using Galnevia.Protocol.Signaling;

namespace Galnevia.Host.Runtime;

/// <summary>
/// Settings for the host's signalling connection: what it reports about itself, how it paces
/// reconnects, and how long it waits before timing out or declaring the link dead.
/// </summary>
public sealed record HostSignalingOptions
{
    public string AppVersion { get; init; } = VersionOfThisProcess();
    public string Platform { get; init; } = "windows-x64";
    /// <summary>
    /// Defaults to an empty list rather than null, so consumers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> Features { get; init; } = Array.Empty<string>();

    /// <summary>The host's own assembly version, which is what <see cref="AppVersion"/> is for.</summary>
    public static string VersionOfThisProcess()
    {
        // Prefers the entry assembly and falls back to this record's own assembly when the runtime
        // reports none. A missing attribute yields null.
        var info = (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(HostSignalingOptions).Assembly)
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;
        // Null, empty or whitespace-only versions become "0.1.0"; otherwise surrounding whitespace
        // is trimmed, so " 1.2.3 " is reported as "1.2.3".
        return string.IsNullOrWhiteSpace(info) ? "0.1.0" : info.Trim();
    }

    /// <summary>How long to wait between reconnect attempts.</summary>
    public IReadOnlyList<TimeSpan> ReconnectDelays { get; init; } =
    [
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10),
    ];

    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan WelcomeTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Quiet before a ping is sent / before the link is declared dead.</summary>
    public TimeSpan PingAfterSilence { get; init; } = TimeSpan.FromSeconds(25);
    /// <summary>
    /// The 60-second default exceeds the 25-second ping threshold, leaving time after a ping before
    /// this limit is reached.
    /// </summary>
    public TimeSpan DropAfterSilence { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How long a <c>hello.rejected</c> holds off the next connection. Longer than the ordinary
    /// reconnect ceiling on purpose.
    /// </summary>
    public TimeSpan RejectedDelay { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Substitutable for tests.</summary>
    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;

    /// <summary>
    /// Sends an outgoing trust change and reports whether it went through.
    /// </summary>
    internal Func<HostTrustSignal, CancellationToken, Task<bool>>? TrustChangeSender { get; init; }
}
