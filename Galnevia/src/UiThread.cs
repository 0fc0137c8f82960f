/*
 * Returns the Windows Forms synchronization context of the calling thread, creating and installing
 * one when the thread has none, so work can later be posted back to that thread.
 */
using System.Windows.Forms;

namespace Galnevia.Client;

/// <summary>
/// Works out which thread may touch the windows, and nothing else.
/// </summary>
internal static class UiThread
{
    /// <summary>
    /// Makes sure there is a window thread to ask, and returns it.
    /// </summary>
    /// <remarks>
    /// When the current thread already has a Windows Forms context, that one is returned;
    /// otherwise a new one is created and set on the calling thread.
    /// </remarks>
    public static WindowsFormsSynchronizationContext Ensure()
    {
        if (SynchronizationContext.Current is WindowsFormsSynchronizationContext existing)
        {
            return existing;
        }

        var created = new WindowsFormsSynchronizationContext();
        // Installing it makes it SynchronizationContext.Current, so a later call on this thread
        // returns the same instance.
        SynchronizationContext.SetSynchronizationContext(created);
        return created;
    }

    /// <summary>
    /// Runs <paramref name="action"/> later on the calling window thread, after what that thread is doing now.
    /// </summary>
    public static void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        Ensure().Post(static state => ((Action)state!)(), action);
    }
}
