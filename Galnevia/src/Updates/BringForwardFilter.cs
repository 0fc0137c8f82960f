/*
 * Answers the message a second start broadcasts: the window this copy shows is brought forward.
 * The broadcast reaches every top-level window of the thread, so one start arrives as a burst of
 * copies of the message; only the first of a burst brings a window forward.
 */
namespace Galnevia.Client.Updates;

/// <summary>A message filter for the single-copy name's show message.</summary>
internal sealed class BringForwardFilter : IMessageFilter
{
    /// <summary>Copies of the message within this time are the same start's.</summary>
    private static readonly TimeSpan Burst = TimeSpan.FromMilliseconds(500);

    private readonly int _showMessage;
    private readonly Func<Form?> _pick;
    private long _lastAt = long.MinValue;

    /// <param name="showMessage">The registered message; 0 takes no message.</param>
    /// <param name="pick">The window to bring forward, or null for none.</param>
    public BringForwardFilter(int showMessage, Func<Form?> pick)
    {
        ArgumentNullException.ThrowIfNull(pick);
        _showMessage = showMessage;
        _pick = pick;
    }

    /// <summary>Takes the show message, and every copy of it, out of the queue.</summary>
    public bool PreFilterMessage(ref Message m)
    {
        if (_showMessage == 0 || m.Msg != _showMessage)
        {
            return false;
        }

        var now = Environment.TickCount64;
        if (_lastAt != long.MinValue && now - _lastAt < Burst.TotalMilliseconds)
        {
            return true;
        }

        _lastAt = now;
        if (_pick() is { } form)
        {
            SingleWindows.BringForward(form);
        }
        return true;
    }

    /// <summary>The newest visible window of this thread, or null.</summary>
    public static Form? NewestOfThisThread()
        => Application.OpenForms.Cast<Form>().LastOrDefault(form => !form.IsDisposed && form.Visible && !form.InvokeRequired);
}
