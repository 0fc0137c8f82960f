/*
 * Carries one redirect's code or error to the waiting sign-in, which reports success back through
 * a task completing once.
 */
using System.Threading.Tasks;

namespace Galnevia.Client.Core;

// One answer to the redirect, and nothing more: the first query naming the redirect_uri settles the
// waiting sign-in, later ones are ended untouched.
internal sealed class LoopbackCallback
{
    /// <summary>
    /// Continuations on Outcome run off the thread that calls Respond.
    /// </summary>
    private readonly TaskCompletionSource<bool> _outcome = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    public LoopbackCallback(string? code, string? error, string? errorDescription)
    {
        Code = code;
        Error = error;
        ErrorDescription = errorDescription;
    }

    public string? Code { get; }

    public string? Error { get; }

    public string? ErrorDescription { get; }

    internal Task<bool> Outcome => _outcome.Task;

    /// <summary>
    /// Only the first call sets the result; later calls are ignored.
    /// </summary>
    public void Respond(bool succeeded) => _outcome.TrySetResult(succeeded);

    public override string ToString() => "LoopbackCallback";
}
