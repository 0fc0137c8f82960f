/*
 * Finds the desktop that holds input focus and attaches threads to it, so that window reads answer
 * for that desktop. Each thread's attached handle lives in the thread-static t_attached, which
 * both TryAttachCurrentThread overloads replace, closing the previous one. RunAttached and RunOn
 * do the work on a fresh thread: it remembers its own desktop, attaches, runs the body, then
 * restores the old desktop and closes the attached one. Only then does the caller, blocked in
 * Join, get the result or the body's exception. CurrentName and NameOf only read names, closing
 * what they open.
 */
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Galnevia.Host.Platform.Native;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.StationsAndDesktops;

namespace Galnevia.Host.Platform.Sessions;

/// <summary>
///     Which desktop of the input station has focus, and attaching threads to it.
/// </summary>
/// <remarks>
///     "Default" for the user's own desktop, "Winlogon" for the secure one.
///     GetForegroundWindow, GetClassName, GetWindowText and IsHungAppWindow all answer for the calling
///     thread's desktop rather than the input's, so a thread attached to Default reports the wallpaper
///     while the lock screen is up.
/// </remarks>
public static class InputDesktop
{
    public const string DefaultName = "Default";
    public const string WinlogonName = "Winlogon";

    /// <summary>
    /// Full access is asked for, so that the attached thread can do anything on that desktop.
    /// </summary>
    private const uint GenericAll = 0x10000000;
    private const uint DesktopReadObjects = 0x0001;

    /// <summary>
    ///     The desktop the calling thread was last attached to here, closed when it is replaced or
    ///     the attachment ends.
    /// </summary>
    [ThreadStatic] private static HDESK t_attached;

    /// <summary>
    ///     The name of the desktop that has focus, or <c>null</c> where it can't be read.
    /// </summary>
    public static string? CurrentName()
    {
        return CurrentName(out _);
    }

    /// <summary>
    ///     The name of the desktop that has focus and the error from asking where it can't be opened -
    ///     a process attached to no station at all, or the input desktop going away meanwhile.
    /// </summary>
    public static string? CurrentName(out int error)
    {
        // Read-only access is enough to learn the name; the handle is closed in finally once the
        // name is copied.
        var desk = PInvoke.OpenInputDesktop(0, false, DESKTOP_ACCESS_FLAGS.DESKTOP_READOBJECTS);
        if (desk.IsNull)
        {
            error = Marshal.GetLastPInvokeError();
            return null;
        }

        try
        {
            // Zero on success, so the out value never carries a stale error.
            error = 0;
            return NameOf(desk);
        }
        finally
        {
            PInvoke.CloseDesktop(desk);
        }
    }

    /// <summary>
    ///     The name of the desktop the calling thread is attached to - the one a foreground window found
    ///     would have belonged to, which is not necessarily the one that has focus.
    /// </summary>
    /// <remarks>
    ///     A thread attached to Default while the lock screen is up reads Default here, where
    ///     <see cref="CurrentName()" /> reads "Winlogon".
    /// </remarks>
    public static unsafe string? CurrentThreadDesktopName()
    {
        // The handle from GetThreadDesktop belongs to the thread and is not closed here.
        var desk = PInvoke.GetThreadDesktop(PInvoke.GetCurrentThreadId());
        return desk.IsNull ? null : NameOf(desk);
    }

    /// <summary>
    ///     Attaches the calling thread to the desktop that has the user's focus, so that a later read of
    ///     it answers about that one.
    /// </summary>
    public static bool TryAttachCurrentThread(out string? name, out int error)
    {
        name = null;
        var desk = PInvoke.OpenInputDesktop(0, false, (DESKTOP_ACCESS_FLAGS)GenericAll);
        if (desk.IsNull)
        {
            error = Marshal.GetLastPInvokeError();
            return false;
        }

        // A failed switch closes only the new handle; the earlier attachment in t_attached is left
        // as it was.
        if (!PInvoke.SetThreadDesktop(desk))
        {
            error = Marshal.GetLastPInvokeError();
            PInvoke.CloseDesktop(desk);
            return false;
        }

        // The previous handle is closed only after the thread has moved off it.
        if (!t_attached.IsNull)
        {
            PInvoke.CloseDesktop(t_attached);
        }

        t_attached = desk;
        name = NameOf(desk);
        error = 0;
        return true;
    }

    /// <summary>
    ///     Attaches the calling thread to the desktop named <paramref name="desktopName" />.
    /// </summary>
    public static unsafe bool TryAttachCurrentThread(string desktopName, out string? name, out int error)
    {
        name = null;
        HDESK desk;
        // fixed pins the string, and since .NET strings end in a null character the pointer can
        // serve as a PCWSTR.
        fixed (char* buffer = desktopName)
        {
            desk = PInvoke.OpenDesktop(new PCWSTR(buffer), 0, false, GenericAll);
        }

        if (desk.IsNull)
        {
            error = Marshal.GetLastPInvokeError();
            return false;
        }

        if (!PInvoke.SetThreadDesktop(desk))
        {
            error = Marshal.GetLastPInvokeError();
            PInvoke.CloseDesktop(desk);
            return false;
        }

        if (!t_attached.IsNull)
        {
            PInvoke.CloseDesktop(t_attached);
        }

        t_attached = desk;
        name = NameOf(desk);
        error = 0;
        return true;
    }

    /// <summary>
    ///     Attaches the calling thread to the input desktop, throwing where that fails.
    ///     <see cref="TryAttachCurrentThread(out string?, out int)" /> is for the caller that handles the failure itself.
    /// </summary>
    public static string AttachCurrentThread()
    {
        if (!TryAttachCurrentThread(out var name, out var error))
        {
            throw new Win32Exception(error, $"attaching to the input desktop failed (error {error})");
        }

        // An attachment whose name can't be read still succeeds, and comes back as an empty
        // string.
        return name ?? "";
    }

    /// <summary>
    ///     Runs <paramref name="body" /> on a thread of its own attached to the input desktop and
    ///     returns what it produced.
    /// </summary>
    /// <remarks>
    ///     The attachment doesn't outlive the call; an exception the body throws is rethrown on the
    ///     calling thread.
    /// </remarks>
    public static T RunAttached<T>(Func<string, T> body)
    {
        return RunAttached(null, body);
    }

    /// <summary>
    ///     Runs <paramref name="body" /> on a thread of its own attached to the desktop called
    ///     <paramref name="desktopName" />.
    /// </summary>
    public static T RunOn<T>(string desktopName, Func<T> body)
    {
        // Null or empty names throw before any thread is started.
        ArgumentException.ThrowIfNullOrEmpty(desktopName);
        return RunAttached(desktopName, _ => body());
    }

    private static T RunAttached<T>(string? desktopName, Func<string, T> body)
    {
        var result = default(T);
        ExceptionDispatchInfo? failure = null;
        // A fresh thread has no windows or hooks, which SetThreadDesktop requires, and the
        // caller's own desktop is never changed.
        var worker = new Thread(() =>
        {
            try
            {
                // The thread's own desktop is remembered so it can be put back once the body is
                // done, and the attached one closed.
                var mine = PInvoke.GetThreadDesktop(PInvoke.GetCurrentThreadId());
                // A null name selects the input desktop, any other value a desktop opened by name.
                var attached = desktopName is null
                    ? TryAttachCurrentThread(out var name, out var error)
                    : TryAttachCurrentThread(desktopName, out name, out error);
                if (!attached)
                {
                    throw new Win32Exception(error,
                        $"attaching to the {desktopName ?? "input"} desktop failed (error {error})");
                }

                try
                {
                    result = body(name ?? "");
                }
                finally
                {
                    // t_attached is cleared before the handle is closed, so no stale handle stays
                    // behind on this thread.
                    var theirs = t_attached;
                    t_attached = default;
                    if (!theirs.IsNull)
                    {
                        // The old desktop is put back before the attached one is closed, so the
                        // thread is never left on a closed handle.
                        PInvoke.SetThreadDesktop(mine);
                        PInvoke.CloseDesktop(theirs);
                    }
                }
            }
            catch (Exception error)
            {
                // Capturing keeps the exception's original stack for the rethrow on the caller's
                // thread.
                failure = ExceptionDispatchInfo.Capture(error);
            }
        })
        {
            // As a background thread it cannot keep the process alive.
            IsBackground = true,
            Name = "input-desktop-call"
        };
        worker.Start();
        // The caller blocks until the worker finishes, so result and failure are fully written
        // before they are read.
        worker.Join();

        // The body's exception, or a failed attach, surfaces here, and nothing is returned.
        failure?.Throw();
        return result;
    }

    /// <summary>
    ///     The desktop's name, or <c>null</c> where it can't be read.
    /// </summary>
    private static unsafe string? NameOf(HDESK desk)
    {
        // 256 characters are 512 bytes, the length passed below; the string is read up to its
        // terminating null character.
        var buffer = stackalloc char[256];
        uint needed = 0;
        return PInvoke.GetUserObjectInformation(new HANDLE(desk.Value), USER_OBJECT_INFORMATION_INDEX.UOI_NAME,
            buffer, 512, &needed)
            ? new string(buffer)
            : null;
    }
}
