/*
 * Dotted lowercase type names for signaling messages. The part before the dot groups them as host,
 * client, session or token, and diagnostics.collect stands on its own. session.yield.answer is the
 * only name with two dots.
 */
namespace Galnevia.Protocol.Signaling;

public static class SignalingTypes
{
    public const string HostHello = "host.hello";
    public const string HostWelcome = "host.welcome";
    public const string HostRejected = "host.rejected";
    public const string HostTrust = "host.trust";
    public const string HostMonitors = "host.monitors";

    public const string ClientHello = "client.hello";
    public const string ClientWelcome = "client.welcome";
    public const string ClientRejected = "client.rejected";

    public const string SessionRequest = "session.request";
    public const string SessionOffer = "session.offer";
    public const string SessionAnswer = "session.answer";
    public const string SessionReady = "session.ready";
    public const string SessionFailed = "session.failed";
    public const string SessionEnd = "session.end";

    public const string TokenRefresh = "token.refresh";
    public const string TokenRefreshed = "token.refreshed";
    public const string TokenRejected = "token.rejected";

    /// <summary>
    /// Ping and pong have no prefix, unlike every other name here.
    /// </summary>
    public const string Ping = "ping";
    public const string Pong = "pong";

    public const string DiagnosticsCollect = "diagnostics.collect";

    public const string HostUpdate = "host.update";

    public const string SessionAsking = "session.asking";

    public const string SessionYield = "session.yield";
    public const string SessionYieldAnswer = "session.yield.answer";
}
