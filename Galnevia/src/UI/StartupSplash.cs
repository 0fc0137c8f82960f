/*
 * Runs the splash form on a background STA thread with its own message loop, and lets other
 * threads show, re-text, hide or close it. The live form sits in the static _form: the splash
 * thread sets it before Application.Run and clears it when the loop ends. Each public call reads
 * _form once into a local and hands its work to the form's thread through Post. Show reuses a live
 * form, or starts the thread and blocks until the first Shown, the end of the loop, or five
 * seconds. The filter takes _showMessage when the thread starts, so AnswerTo belongs before the
 * first Show.
 */
namespace Galnevia.Client.UI;

using System;
using System.Threading;
using System.Windows.Forms;
using Galnevia.Client.Updates;

/// <summary>
/// The splash shown while the program starts. It runs on a thread of its own, and the calls
/// that reach it come from other threads.
/// </summary>
internal static class StartupSplash
{
    /// <summary>
    /// How long <see cref="Show"/> waits for the splash to appear before going on without it.
    /// </summary>
    private static readonly TimeSpan ShowLimit = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Volatile, so callers on other threads see what the splash thread writes without locking. It
    /// is null before the first Show and again once the loop has ended.
    /// </summary>
    private static volatile SplashForm? _form;

    /// <summary>
    /// Read only when a new splash thread starts, so a later AnswerTo has no effect on a splash
    /// that is already running.
    /// </summary>
    private static int _showMessage;

    public static void AnswerTo(int showMessage) => _showMessage = showMessage;

    public static bool IsShown
    {
        get
        {
            SplashForm? form = _form;
            // Hide leaves the form alive but not Visible, so IsShown is false for a hidden splash
            // that Show can still bring back.
            return form is not null && !form.IsDisposed && form.Visible;
        }
    }

    /// <summary>
    /// Shows the splash. If one is already there, it takes the new text and is shown again.
    /// </summary>
    public static void Show(string title, string detail)
    {
        SplashForm? placed = _form;
        if (placed is not null && !placed.IsDisposed)
        {
            // Already there: take the new text and show it again after a Hide.
            Post(placed, form =>
            {
                form.Say(title, detail);
                form.Show();
            });
            return;
        }

        // Set by Shown, or by the finally block if Application.Run ends first, so the Wait below
        // does not run to its full limit when the loop dies early.
        using var shown = new ManualResetEventSlim(false);
        var thread = new Thread(() =>
        {
            using var splash = new SplashForm(title, detail);
            splash.Shown += (_, _) => shown.Set();

            Application.AddMessageFilter(new BringForwardFilter(
                _showMessage,
                () => splash.Visible ? splash : null));
            _form = splash;
            try
            {
                Application.Run(splash);
            }
            finally
            {
                _form = null;
                shown.Set();
            }
        })
        {
            // A background thread, so a splash still open does not keep the process alive. STA is
            // required for a Windows Forms message loop.
            IsBackground = true,
            Name = "Galnevia splash"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        // The result is ignored: after ShowLimit, Show returns whether or not the splash has
        // appeared.
        shown.Wait(ShowLimit);
    }

    public static void Say(string title, string detail)
    {
        SplashForm? form = _form;
        if (form is not null && !form.IsDisposed)
            Post(form, form => form.Say(title, detail));
    }

    // Hidden, not closed: Show can bring the same form back.
    public static void Hide()
    {
        SplashForm? form = _form;
        if (form is not null && !form.IsDisposed)
            Post(form, form => form.Hide());
    }

    // Closes the splash for good.
    public static void Close()
    {
        SplashForm? form = _form;
        if (form is not null && !form.IsDisposed)
            Post(form, form => form.CloseForGood());
    }

    // Called from other threads. BeginInvoke does not wait for the splash thread, and the
    // form may be gone by the time the action runs.
    private static void Post(SplashForm form, Action<SplashForm> action)
    {
        try
        {
            form.BeginInvoke(() =>
            {
                if (!form.IsDisposed)
                    action(form);
            });
        }
        catch (InvalidOperationException)
        {
            // The form's handle is already gone.
        }
    }
}
