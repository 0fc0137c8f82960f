/*
 * What a SessionCoordinator asks of the windows that show one session: open one per monitor and
 * hand back where its frames go, show the bar, the banners, the yield question and the keyboard
 * notice, and close them again. SessionNotice names the banners.
 */
using Galnevia.Client.Core;

namespace Galnevia.Client.Sessions;

/// <summary>The banners a session's windows show over the picture.</summary>
internal enum SessionNotice
{
    /// <summary>Someone is at the remote PC; input is held.</summary>
    Paused,

    /// <summary>The session streams again after a pause.</summary>
    Resumed,

    /// <summary>The session is moving to another session of the PC.</summary>
    Moving,

    /// <summary>The moved session is back.</summary>
    Returned,

    /// <summary>The session ended; the text says why.</summary>
    Ended
}

/// <summary>The windows of one session, as the coordinator drives them.</summary>
internal interface ISessionWindows
{
    /// <summary>Opens the window for one remote monitor and returns the sink its frames go to.</summary>
    IFrameSink Open(SessionWindowRequest request);

    /// <summary>Shows the bar line of one monitor's window.</summary>
    void ShowStatistics(byte monitorId, SessionBar bar);

    /// <summary>Shows a banner on every window; the text is empty where the notice says it all.</summary>
    void Notify(SessionNotice notice, string text);

    /// <summary>Shows the keyboard layout notice, or takes it away when null.</summary>
    void ShowKeyboardNotice(KeyboardLayoutNotice? notice);

    /// <summary>Asks whether to give the PC up, or refreshes the countdown of the question shown.</summary>
    void AskYield(YieldQuestion question);

    /// <summary>Takes the yield question away.</summary>
    void WithdrawYield();

    /// <summary>Closes the window of one remote monitor.</summary>
    void Close(byte monitorId);
}
