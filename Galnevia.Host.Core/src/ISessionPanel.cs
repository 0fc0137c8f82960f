/*
 * Session panel contract: show content with a sharing callback, hide it, and raise per-session
 * disconnect and loss events.
 */
using Galnevia.Protocol;
namespace Galnevia.Host.Core;
public interface ISessionPanel {
    event Action<SessionId>? DisconnectPressed;
    event Action<SessionId, string>? Lost;
    ValueTask<StepResult> ShowAsync(SessionPanelContent content, Func<SessionSharing> sharing, CancellationToken cancellationToken);
    ValueTask<StepResult> HideAsync(CancellationToken cancellationToken);
}
