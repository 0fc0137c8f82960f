/*
 * A line source for pasted sign-in callbacks, with NotTaken for input it rejects, plus the
 * verdicts a callback can receive.
 */
namespace Galnevia.Client.Core;

internal enum ClientPathRules
{
    Windows,

    Apple,

    Unix,
}

public interface ICallbackPaste
{
    Task<string?> ReadLineAsync(CancellationToken cancellationToken);

    void NotTaken(string message);
}

internal enum CallbackVerdict
{
    Taken,

    NotACallback,

    NotThisSignIn,

    AlreadyAnswered,
}
