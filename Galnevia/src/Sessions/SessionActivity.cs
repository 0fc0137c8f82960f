/*
 * Panel tools call Begin and dispose the returned handle when they finish. Where no shared session
 * exists, one shared handle that does nothing stands in.
 */
namespace Galnevia.Client.Sessions;

/// <summary>
/// Holds the shared session's activity indicator on for one reason while a panel tool works, and off again when the
/// work ends.
/// </summary>
internal interface ISessionActivity
{
    IDisposable Begin(string reason);
}

/// <summary>Used where there is no shared session to tell, so the tools call one signal either way.</summary>
internal sealed class NoSessionActivity : ISessionActivity
{
    public static NoSessionActivity Instance { get; } = new();
    /// <summary>
    /// The reason is ignored and every call gets that same handle.
    /// </summary>
    public IDisposable Begin(string reason) => Nothing.Instance;

    private sealed class Nothing : IDisposable
    {
        public static Nothing Instance { get; } = new();
        public void Dispose() { }
    }
}
