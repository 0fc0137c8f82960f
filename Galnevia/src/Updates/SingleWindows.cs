/*
 * The one Galnevia with windows per person and state directory: a named mutex in the logon
 * session, named after the state directory, that the running copy holds for as long as it runs. A
 * second start finds it taken and broadcasts a registered message instead, which the running copy
 * answers by bringing its window forward. A copy that takes over from another waits for the name.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Galnevia.Client.Native;

namespace Galnevia.Client.Updates;

/// <summary>The single-copy name, held while these windows run.</summary>
internal sealed class SingleWindows : IDisposable
{
    private static readonly IntPtr HWND_BROADCAST = new(0xFFFF);
    private const int ASFW_ANY = -1;
    private const int SW_RESTORE = 9;

    private readonly Mutex _mutex;
    private bool _released;

    private SingleWindows(Mutex mutex) => _mutex = mutex;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    /// <summary>
    /// The name for a state directory: the same for any spelling of the same folder (case, a trailing
    /// slash), another for another folder, in the logon session's namespace.
    /// </summary>
    public static string NameFor(string stateDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stateDirectory)).ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(folder));
        return @"Local\Galnevia.Windows." + Convert.ToHexString(hash, 0, 16);
    }

    /// <summary>The message a second start broadcasts so the copy holding the name comes forward.</summary>
    public static int ShowMessageFor(string stateDirectory) => RegisterWindowMessage(NameFor(stateDirectory) + ".Show");

    /// <summary>
    /// Takes the name, waiting up to <paramref name="wait"/> while another copy holds it; null when it stays
    /// taken. A name a copy left without giving it back is free.
    /// </summary>
    /// <remarks>The name belongs to the thread that takes it, which is the thread that gives it back.</remarks>
    public static SingleWindows? TryTake(string stateDirectory, TimeSpan wait)
    {
        var mutex = new Mutex(false, NameFor(stateDirectory));
        try
        {
            if (mutex.WaitOne(wait))
            {
                return new SingleWindows(mutex);
            }
        }
        catch (AbandonedMutexException)
        {
            // The copy before ended without letting go: the name is this thread's now.
            return new SingleWindows(mutex);
        }

        mutex.Dispose();
        return null;
    }

    /// <summary>Asks the copy that holds the name to bring its window forward.</summary>
    public static void ShowTheOther(string stateDirectory)
    {
        var message = ShowMessageFor(stateDirectory);
        if (message == 0)
        {
            return;
        }

        // Only a process that was allowed to may take the foreground, so the holder is let.
        AllowSetForegroundWindow(ASFW_ANY);
        NativeMethods.PostMessage(HWND_BROADCAST, message, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>Lets a process this one started take the foreground, so its window comes up in front.</summary>
    public static void LetComeForward(int processId) => AllowSetForegroundWindow(processId);

    /// <summary>Shows a form, restored and in front.</summary>
    public static void BringForward(Form form)
    {
        ArgumentNullException.ThrowIfNull(form);
        if (form.IsDisposed)
        {
            return;
        }

        if (!form.Visible)
        {
            form.Show();
        }
        if (form.WindowState == FormWindowState.Minimized)
        {
            ShowWindow(form.Handle, SW_RESTORE);
        }
        form.Activate();
        SetForegroundWindow(form.Handle);
    }

    /// <summary>Gives the name back.</summary>
    public void Dispose()
    {
        if (_released)
        {
            return;
        }

        _released = true;
        try
        {
            _mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Not held by this thread any more: nothing to give back.
        }
        _mutex.Dispose();
    }
}
