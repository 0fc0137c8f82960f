/*
 * Bundles what a session coordinator is built with; only Windows must be given, while reports,
 * video log, clock and banner delay fall back to defaults.
 */
using Galnevia.Client.Core;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galnevia.Client.Sessions;

/// The coordinator's collaborators. Windows and activity are null under
/// AUTOMATION — every end then arrives by event, the regex still watches the
/// SAK so its end surfaces (ADR 0033). Reports and the video log null-object
/// under tests; CLOCK defaults.
internal sealed record SessionCoordinatorOptions
{
    /// <summary>
    /// An initializer omitting Windows won't compile, yet null may still be passed explicitly.
    /// </summary>
    public required ISessionWindows Windows { get; init; }
    public ISessionActivity Activity { get; init; }
    public ISessionReports Reports { get; init; } = NoSessionReports.Instance;
    public ILogger VideoLog { get; init; } = NullLogger.Instance;
    /// <summary>
    /// Defaults to the system clock; any TimeProvider can be supplied for controlled time.
    /// </summary>
    public TimeProvider Clock { get; init; } = TimeProvider.System;

    /// How long the session window lingers over EndView's reason after a
    /// remote end before the banner takes over.
    public TimeSpan EndedBannerTime { get; init; } = TimeSpan.FromSeconds(3);

    /// Reconnects to the origin and fetches the returned host — live test
    /// (ADR 0032).
    public Func<SessionMove, CancellationToken, Task<ReturnedSession>> ComeBack { get; init; }

    /// Seeds the banner's peek chip with a human's own words (ADR 0031).
    public Func<IClientSession, Task> Returned { get; init; }
}
