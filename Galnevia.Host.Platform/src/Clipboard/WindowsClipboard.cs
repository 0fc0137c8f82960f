/*
 * The Windows clipboard of this session, as ClipboardItems: Unicode text and the device-independent
 * bitmap (CF_DIB). One background thread owns a message-only window that listens for clipboard
 * updates; every read and write runs on that thread. An update is read, compared with what was
 * last read or written, and told only when it differs, so a clip written here does not come back
 * as a change. A clip larger than the limit is told as too large, without its data.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Galnevia.Host.Platform.Clipboard;

/// <summary>Reads, writes and watches the clipboard of this Windows session.</summary>
public sealed class WindowsClipboard : IDisposable
{
    private const string ClassName = "GalneviaClipboard";
    private const uint CfDib = 8;
    private const uint CfUnicodeText = 13;
    private const uint WmClipboardUpdate = 0x031D;
    private const uint WmWork = 0x8000 + 1;
    private const uint WmLeave = 0x8000 + 2;
    private const uint GmemMoveable = 0x0002;
    private const int ErrorClassAlreadyExists = 1410;
    private const int OpenAttempts = 10;
    private static readonly HWND MessageOnly = new(new nint(-3));
    private static readonly TimeSpan CallLimit = TimeSpan.FromSeconds(2);

    /// <summary>The clipboard the window procedure serves; a process watches one.</summary>
    private static WindowsClipboard? s_current;

    private readonly long _maxBytes;
    private readonly Thread _thread;
    private readonly ConcurrentQueue<Action> _work = new();
    private readonly ManualResetEventSlim _ready = new();
    private nint _window;

    /// <summary>What was last read or written; changes are told against it. Owner thread only.</summary>
    private ClipboardItems _last = ClipboardItems.Nothing;

    /// <summary>Starts watching the clipboard.</summary>
    /// <param name="maxBytes">The most bytes of text and image together that are read; a larger clip is too large.</param>
    /// <exception cref="InvalidOperationException">The watching window could not be made.</exception>
    public WindowsClipboard(long maxBytes)
    {
        _maxBytes = maxBytes;
        _thread = new Thread(Run) { IsBackground = true, Name = "Galnevia clipboard" };
        _thread.Start();
        if (!_ready.Wait(CallLimit) || Volatile.Read(ref _window) == 0)
        {
            throw new InvalidOperationException("The clipboard cannot be watched: its window could not be made.");
        }
    }

    /// <summary>A clip was made on this PC; raised on the clipboard's thread.</summary>
    public event Action<ClipboardItems>? Changed;

    /// <summary>Writes the clip, replacing what the clipboard held; it is not told back as a change.</summary>
    public void Put(ClipboardItems items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var done = new ManualResetEventSlim();
        Post(() =>
        {
            try
            {
                Write(items);
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait(CallLimit);
    }

    /// <summary>Reads the clipboard now and tells a change that no notification brought.</summary>
    public void Refresh() => Post(ReadAndTell);

    public void Dispose()
    {
        var window = Volatile.Read(ref _window);
        if (window != 0)
        {
            PInvoke.PostMessage((HWND)window, WmLeave, 0, 0);
        }

        _thread.Join(CallLimit);
    }

    private void Post(Action work)
    {
        _work.Enqueue(work);
        PInvoke.PostMessage((HWND)Volatile.Read(ref _window), WmWork, 0, 0);
    }

    private unsafe void Run()
    {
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
                if (PInvoke.RegisterClassEx(&windowClass) == 0 && Marshal.GetLastPInvokeError() != ErrorClassAlreadyExists)
                {
                    return;
                }

                var window = PInvoke.CreateWindowEx(0, new PCWSTR(className), default, 0, 0, 0, 0, 0, MessageOnly, 0, instance, null);
                if (window.IsNull)
                {
                    return;
                }

                s_current = this;
                if (!AddClipboardFormatListener((nint)window.Value))
                {
                    PInvoke.DestroyWindow(window);
                    return;
                }

                // What the clipboard holds at the start is no change.
                _last = Read((nint)window.Value);
                Volatile.Write(ref _window, (nint)window.Value);
            }

            _ready.Set();
            MSG message;
            while (PInvoke.GetMessage(&message, default, 0, 0) is { Value: > 0 })
            {
                PInvoke.DispatchMessage(&message);
            }
        }
        finally
        {
            _ready.Set();
            Interlocked.CompareExchange(ref s_current, null, this);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe LRESULT WindowProc(HWND window, uint message, WPARAM wParam, LPARAM lParam)
    {
        var clipboard = s_current;
        switch (message)
        {
            case WmClipboardUpdate when clipboard is not null:
                clipboard.ReadAndTell();
                return default;
            case WmWork when clipboard is not null:
                while (clipboard._work.TryDequeue(out var work))
                {
                    work();
                }

                return default;
            case WmLeave:
                RemoveClipboardFormatListener((nint)window.Value);
                PInvoke.DestroyWindow(window);
                return default;
            case PInvoke.WM_DESTROY:
                PInvoke.PostQuitMessage(0);
                return default;
            default:
                return PInvoke.DefWindowProc(window, message, wParam, lParam);
        }
    }

    private void ReadAndTell()
    {
        var items = Read(_window);
        // An emptied clipboard is no clip, and a clip seen before is no change.
        if (items.SameAs(_last) || items is { Text: null, Image: null, TooLarge: false })
        {
            return;
        }

        _last = items;
        try
        {
            Changed?.Invoke(items);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The listener reports its own failures; the watching goes on.
        }
    }

    /// <summary>The text and the bitmap the clipboard holds; nothing where it cannot be opened.</summary>
    private ClipboardItems Read(nint window)
    {
        if (!Open(window))
        {
            return _last;
        }

        try
        {
            var textBytes = SizeOf(CfUnicodeText);
            var imageBytes = SizeOf(CfDib);
            if (textBytes + imageBytes > _maxBytes)
            {
                return new ClipboardItems(null, null, TooLarge: true);
            }

            string? text = null;
            if (textBytes > 0 && Lock(CfUnicodeText, out var textMemory) is var textData and not 0)
            {
                // The text ends at its first NUL, within the memory it was given.
                text = Marshal.PtrToStringUni(textData, (int)(textBytes / 2)).Split('\0')[0];
                GlobalUnlock(textMemory);
            }

            byte[]? image = null;
            if (imageBytes > 0 && Lock(CfDib, out var imageMemory) is var imageData and not 0)
            {
                image = new byte[imageBytes];
                Marshal.Copy(imageData, image, 0, image.Length);
                GlobalUnlock(imageMemory);
            }

            return new ClipboardItems(text, image);
        }
        finally
        {
            CloseClipboard();
        }
    }

    private void Write(ClipboardItems items)
    {
        if (!Open(_window))
        {
            return;
        }

        try
        {
            EmptyClipboard();
            if (items.Text is { } text)
            {
                var bytes = new byte[(text.Length + 1) * 2];
                System.Text.Encoding.Unicode.GetBytes(text, bytes);
                SetData(CfUnicodeText, bytes);
            }

            if (items.Image is { Length: > 0 } image)
            {
                SetData(CfDib, image);
            }

            // The update this write causes is recognised as this clip.
            _last = items;
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>Opens the clipboard for the window; another program may hold it for a moment.</summary>
    private static bool Open(nint window)
    {
        for (var attempt = 0; attempt < OpenAttempts; attempt++)
        {
            if (OpenClipboard(window))
            {
                return true;
            }

            Thread.Sleep(10);
        }

        return false;
    }

    private static long SizeOf(uint format) =>
        IsClipboardFormatAvailable(format) && GetClipboardData(format) is var memory and not 0 ? (long)GlobalSize(memory) : 0;

    private static nint Lock(uint format, out nint memory)
    {
        memory = GetClipboardData(format);
        return memory == 0 ? 0 : GlobalLock(memory);
    }

    private static void SetData(uint format, byte[] bytes)
    {
        var memory = GlobalAlloc(GmemMoveable, (nuint)bytes.Length);
        if (memory == 0)
        {
            return;
        }

        var target = GlobalLock(memory);
        Marshal.Copy(bytes, 0, target, bytes.Length);
        GlobalUnlock(memory);
        // Once set, the memory belongs to the clipboard; only a refused one is freed here.
        if (SetClipboardData(format, memory) == 0)
        {
            GlobalFree(memory);
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AddClipboardFormatListener(nint window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RemoveClipboardFormatListener(nint window);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenClipboard(nint window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll")]
    private static extern nint GetClipboardData(uint format);

    [DllImport("user32.dll")]
    private static extern nint SetClipboardData(uint format, nint memory);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern nuint GlobalSize(nint memory);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint memory);
}
