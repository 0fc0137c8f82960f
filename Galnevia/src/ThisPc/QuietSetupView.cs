/*
 * Implements ISetupView for a setup run with no window: every display call does nothing, and only
 * the latest failure text is kept in Failure, which a later success clears.
 */
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Setup.ThisPc;

namespace Galnevia.Client.ThisPc;

/// <summary>
/// a setup view that shows nothing: success and failure are recorded, not shown.
/// </summary>
internal sealed class QuietSetupView : ISetupView
{
    public bool IsDisposed => false;
    public string? Failure { get; private set; }
    public void Apply(SetupProgress progress)
    {
    }

    public void ShowCommitted()
    {
    }

    public void ShowWaitingForTheServer()
    {
    }

    public void ShowSuccess(string text, ThisPcKind kind)
    {
        Failure = null;
    }

    public void ShowFailure(string text)
    {
        Failure = text;
    }

    public void Close()
    {
    }
}
