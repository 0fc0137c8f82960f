/*
 * The Windows clipboard of this session, as ClipboardItems: Unicode text and the device-independent
 * bitmap (CF_DIB). One background thread owns a message-only window that listens for clipboard
 * updates; every read and write runs on that thread. An update is read, compared with what was
 * last read or written, and told only when it differs, so a clip written here does not come back
 * as a change. A clip larger than the limit is told as too large, without its data.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Galnevia.Host.Platform.Clipboard;

/// <summary>Reads, writes and watches the clipboard of this Windows session.</summary>
public sealed class WindowsClipboard : IDisposable
{
    private const string ClassName = "GalneviaClipboard";
    private const uint CfDib = 8;
    private const uint CfUnicodeText = 13;
    private const uint WmDestroy = 0x0002;
    private const uint WmClipboardUpdate = 0x031D;
    private const uint WmWork = 0x8000 + 1;
    private const uint WmLeave = 0x8000 + 2;
    private const uint GmemMoveable = 0x0002;
    private const int ErrorClassAlreadyExists = 1410;
    private const int OpenAttempts = 10;
    private static readonly nint MessageOnly = -3;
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
            PostMessageW(window, WmLeave, 0, 0);
        }

        _thread.Join(CallLimit);
    }

    private void Post(Action work)
    {
        _work.Enqueue(work);
        PostMessageW(Volatile.Read(ref _window), WmWork, 0, 0);
    }

    private unsafe void Run()
    {
        try
        {
            var instance = GetModuleHandleW(null);
            fixed (char* className = ClassName)
            {
                var windowClass = new WindowClass
                {
                    Size = (uint)sizeof(WindowClass),
                    Procedure = &WindowProc,
                    Instance = instance,
                    ClassName = className,
                };
                if (RegisterClassExW(&windowClass) == 0 && Marshal.GetLastPInvokeError() != ErrorClassAlreadyExists)
                {
                    return;
                }

                var window = CreateWindowExW(0, className, null, 0, 0, 0, 0, 0, MessageOnly, 0, instance, 0);
                if (window == 0)
                {
                    return;
                }

                s_current = this;
                if (!AddClipboardFormatListener(window))
                {
                    DestroyWindow(window);
                    return;
                }

                // What the clipboard holds at the start is no change.
                _last = Read(window);
                Volatile.Write(ref _window, window);
            }

            _ready.Set();
            Message message;
            while (GetMessageW(&message, 0, 0, 0) > 0)
            {
                DispatchMessageW(&message);
            }
        }
        finally
        {
            _ready.Set();
            Interlocked.CompareExchange(ref s_current, null, this);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    private static nint WindowProc(nint window, uint message, nint wParam, nint lParam)
    {
        var clipboard = s_current;
        switch (message)
        {
            case WmClipboardUpdate when clipboard is not null:
                clipboard.ReadAndTell();
                return 0;
            case WmWork when clipboard is not null:
                while (clipboard._work.TryDequeue(out var work))
                {
                    work();
                }

                return 0;
            case WmLeave:
                RemoveClipboardFormatListener(window);
                DestroyWindow(window);
                return 0;
            case WmDestroy:
                PostQuitMessage(0);
                return 0;
            default:
                return DefWindowProcW(window, message, wParam, lParam);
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

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct WindowClass
    {
        public uint Size;
        public uint Style;
        public delegate* unmanaged[Stdcall]<nint, uint, nint, nint, nint> Procedure;
        public int ClassExtra;
        public int WindowExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        public char* MenuName;
        public char* ClassName;
        public nint SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Message
    {
        public nint Window;
        public uint Id;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
        public uint Private;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? name);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern unsafe ushort RegisterClassExW(WindowClass* windowClass);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern unsafe nint CreateWindowExW(uint exStyle, char* className, char* title, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);

    [DllImport("user32.dll")]
    private static extern unsafe int GetMessageW(Message* message, nint window, uint first, uint last);

    [DllImport("user32.dll")]
    private static extern unsafe nint DispatchMessageW(Message* message);

    [DllImport("user32.dll")]
    private static extern nint DefWindowProcW(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int PostMessageW(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int exitCode);

    [DllImport("user32.dll")]
    private static extern int DestroyWindow(nint window);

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
