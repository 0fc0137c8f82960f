/*
 * The owner thread of the placard window: it registers the window class once per process,
 * creates the topmost, non-activating popup over the stored bounds, starts the timer that keeps it
 * on top, reports ready (or the error that stopped it) to Show, and pumps messages until WM_DESTROY
 * posts the quit. On the way out it lets the pointer go and forgets the window.
 */
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Galnevia.Host.Platform.Displays;

public sealed partial class PlacardWindow
{
    private unsafe void Run()
    {
        var ready = _ready!;
        s_shown = this;
        try
        {
            var instance = PInvoke.GetModuleHandle(default);
            fixed (char* className = ClassName)
            {
                var windowClass = new WNDCLASSEXW
                {
                    cbSize = (uint)sizeof(WNDCLASSEXW),
                    lpfnWndProc = &WindowProc,
                    hInstance = instance,
                    lpszClassName = new PCWSTR(className),
                };
                // The class outlives the window: a second placard in the process finds it registered.
                if (PInvoke.RegisterClassEx(&windowClass) == 0 && Marshal.GetLastPInvokeError() is var error && error != ErrorClassAlreadyExists)
                {
                    _startError = $"the placard's window class cannot be registered (error {error})";
                    ready.Set();
                    return;
                }

                PixelRect bounds;
                lock (_gate)
                {
                    bounds = _bounds;
                }

                var window = PInvoke.CreateWindowEx(
                    SessionPanelStyle.ExtendedStyle,
                    new PCWSTR(className),
                    default,
                    SessionPanelStyle.Style,
                    bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                    default, 0, instance, null);
                if (window.IsNull)
                {
                    _startError = $"the placard window cannot be created (error {Marshal.GetLastPInvokeError()})";
                    ready.Set();
                    return;
                }

                lock (_gate)
                {
                    _window = window;
                }
                PInvoke.SetTimer(window, TimerId, TimerMs, null);
                Relocate(window);
                _watching = true;
            }
            ready.Set();

            MSG message;
            // GetMessage answers 0 for WM_QUIT and -1 for an error; both end the loop.
            while (PInvoke.GetMessage(&message, default, 0, 0) is { Value: > 0 })
            {
                PInvoke.TranslateMessage(&message);
                PInvoke.DispatchMessage(&message);
            }
        }
        catch (Exception exception)
        {
            _startError ??= exception.Message;
            ready.Set();
        }
        finally
        {
            _watching = false;
            Volatile.Read(ref _recording)?.Lost();
            ReleasePointer();
            lock (_gate)
            {
                _window = default;
            }
            Interlocked.CompareExchange(ref s_shown, null, this);
        }
    }
}
