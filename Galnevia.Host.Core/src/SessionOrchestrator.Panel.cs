/*
 * Decides whether a session may go on by showing its panel. With no panel, a session without a
 * guest goes on, and a guest's session is refused with the panel-unavailable reason. Otherwise the
 * panel gets the viewer's account, the client name and the start moment, along with a callback for
 * the session's current sharing. Any failure of that step is marked panel-unavailable.
 */
namespace Galnevia.Host.Core;

using Galnevia.Protocol;
using Galnevia.Protocol.Session;

public sealed partial class SessionOrchestrator : ISessionEventSink, IAsyncDisposable
{
    private enum TopologyState { Physical, Virtual, Unknown }

    /// <summary>
    /// Shows the panel for a session. Without a panel only the owner's own sessions go on; a guest's session
    /// ends.
    /// </summary>
    /// <param name="session">The session the panel is shown for.</param>
    /// <returns>The failure that ends the session, or <c>null</c> when it may go on.</returns>
    private async Task<StepFailure?> ShowPanelAsync(SessionContext session)
    {
        SessionGuest? guest = session.Request.Guest;

        if (_panel is null)
        {
            if (guest is null)
            {
                return null;
            }

            StepFailure refused = Fail("show panel",
                StepResult.Failure("this host has no panel for a client of another account"), false);
            refused.Reason = EndReason.ModeUnavailable;

            return refused;
        }

        SessionId sessionId = session.Request.SessionId;
        // The start moment is set only once, so showing the panel again for the same session keeps
        // counting elapsed time from the first showing.
        session.PanelSince ??= _time.GetUtcNow();

        // The guest's account is named when there is a guest, otherwise the owner's; a null
        // account makes the panel line name the client alone.
        string? account = guest is not null ? guest.Account : session.Request.Owner?.Account;
        SessionPanelContent content = new(sessionId, account, session.Request.ClientName,
            session.PanelSince.Value);

        // The panel gets a function rather than a snapshot, so it reads the sound, clipboard and
        // link state each time it calls it.
        StepFailure? shown = await StepAsync("show panel", _options.InputTimeout,
            ct => _panel!.ShowAsync(content, () => _client.SharingOf(sessionId), ct), true).ConfigureAwait(false);

        if (shown is not { } failed)
        {
            return null;
        }

        // Whatever went wrong in the step, the session ends with the panel-unavailable reason.
        failed.Reason = EndReason.ModeUnavailable;

        return failed;
    }
}
