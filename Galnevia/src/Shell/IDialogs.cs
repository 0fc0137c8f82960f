/*
 * The questions and notices the shells put to the person, named so a screen can word and place
 * each one, and answered asynchronously so the shells never block on a window.
 */
namespace Galnevia.Client.Shell;

/// <summary>A question a shell asks before it goes on.</summary>
internal enum ShellQuestion
{
    /// <summary>A shown session cannot be made: open it hidden instead?</summary>
    ConnectHiddenInstead,

    /// <summary>Remove one of the account's own devices?</summary>
    RemoveDevice,

    /// <summary>Remove a PC added by number?</summary>
    RemoveAddedPc
}

/// <summary>What the person answered.</summary>
internal enum ShellAnswer
{
    /// <summary>Closed without an answer.</summary>
    None,

    /// <summary>Go on.</summary>
    Yes,

    /// <summary>Do not.</summary>
    No
}

/// <summary>Something a shell tells the person without asking.</summary>
internal enum ShellNotice
{
    /// <summary>A device could not be removed from the list.</summary>
    RemoveFailed
}

/// <summary>The app's dialogs, as the shells use them.</summary>
internal interface IDialogs
{
    /// <summary>Asks <paramref name="text"/> and returns the answer.</summary>
    Task<ShellAnswer> AskAsync(ShellQuestion question, string text, CancellationToken cancellationToken);

    /// <summary>Tells <paramref name="text"/> and completes once it was seen.</summary>
    Task TellAsync(ShellNotice notice, string text, CancellationToken cancellationToken);
}
