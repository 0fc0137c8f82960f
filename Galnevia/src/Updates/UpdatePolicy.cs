/*
 * Turns the update state, the program's situation and the request into one UpdateStep of three
 * flags, and keeps nothing between calls. A PC in a session gets all three false. Otherwise
 * downloading follows the state alone, applying needs the display on and a Ready update, and
 * offering needs the program on screen.
 */
namespace Galnevia.Client.Updates;

/// <summary>
/// Decides what the program downloads and applies on its own, and what it
/// only offers the person at the PC.
///
/// Pure, so every combination the program can be in is decided by one
/// place.
/// </summary>
internal static class UpdatePolicy
{
    /// <summary>
    /// What to do about a new version, given where the program is
    /// and what it is doing.
    ///
    /// An IDLE PC gets the update IN THE BACKGROUND, by itself, and
    /// restarts on its own: a PC nobody uses has no one to hurt.
    ///
    /// A PC in a session is left COMPLETELY alone, so this returns
    /// <c>default</c> for it: downloading in the middle of a session has
    /// exactly one effect, the restart that follows it.
    ///
    /// A PC the user is looking at shows the offer, and only restarts
    /// into a ready update when that was asked for rather than merely
    /// checked.
    ///
    /// A PC with the display off does not restart into the update.
    /// </summary>
    public static UpdateStep Next(
        ClientUpdateState state,
        UpdateSituation situation,
        UpdateRequest request,
        bool displayOn = true)
    {
        // A PC in a session is left alone completely, whatever the download
        // found. The restart that applying it causes is what the session owns,
        // and downloading in the middle of a session, where nobody can be
        // asked, has no other effect.
        if (situation == UpdateSituation.InSession)
        {
            // Here default is an UpdateStep with Download, Apply and Offer all false.
            return default;
        }

        // Downloading is chosen from the state alone, so a PC on screen downloads just as a
        // background one does.
        var download = state is ClientUpdateState.Available or ClientUpdateState.Downloading;

        // For example, a Ready update in the background is applied whatever the request, but on
        // screen only when the request is not Check. With displayOn false it is never applied.
        var apply = displayOn
            && state == ClientUpdateState.Ready
            && (situation == UpdateSituation.Background || request != UpdateRequest.Check);

        // Failed is offered along with the three states an update can still be in.
        var offer = situation == UpdateSituation.OnScreen
            && (state is ClientUpdateState.Available or ClientUpdateState.Downloading or ClientUpdateState.Ready || state == ClientUpdateState.Failed);

        return new UpdateStep(Download: download, Apply: apply, Offer: offer);
    }
}

/// <summary>What the program will do on its own, for one situation.</summary>
/// <param name="Download">It will fetch the program's code.</param>
/// <param name="Apply">It will restart into it, without asking.</param>
/// <param name="Offer">It must show its own way of saying no.</param>
internal readonly record struct UpdateStep(bool Download, bool Apply, bool Offer);
