using Galnevia.Client.Layout;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Sessions;

/// <summary>
/// What one session window needs to open: the device, the target, the host's monitor, the local screen it goes to
/// if any, its place in the order, whether it is the primary one, and the session profile.
/// </summary>
internal sealed record SessionWindowRequest(
    string DeviceName,
    string Target,
    StartedMonitor Monitor,
    LocalScreen? Screen,
    int Index,
    bool Primary,
    SessionProfile Profile);
