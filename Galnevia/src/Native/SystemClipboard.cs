/*
 * This PC's clipboard for the sessions: a message-only window on the window thread listens for
 * Windows' clipboard updates and reads the clip (Unicode text, a CF_DIB picture, or both); Put
 * writes a clip the remote PC made. Windows numbers every change of the clipboard, so a clip this
 * class wrote is known when its own update comes back and is not sent back to where it came from.
 * Every use of the clipboard happens on the thread the class was started on, which is the window
 * thread (the clipboard needs a single-threaded apartment).
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Galnevia.Protocol.Session;
using Galnevia.Transport.Clipboard;
using Microsoft.Extensions.Logging;

namespace Galnevia.Client;

/// <summary>The system clipboard of this PC.</summary>
internal sealed class SystemClipboard : ISystemClipboard
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    private static readonly IntPtr HWND_MESSAGE = new(-3);

    private readonly ILogger _log;
    private readonly SynchronizationContext _thread;
    private readonly Listener _listener;
    /// <summary>The change number of the clipboard after this class's own last write.</summary>
    private uint _written;
    /// <summary>The change number of the clip last read.</summary>
    private uint _seen;
    private bool _disposed;

    private SystemClipboard(ILogger log, SynchronizationContext thread)
    {
        _log = log;
        _thread = thread;
        _listener = new Listener(this);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr window);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr window);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    /// <inheritdoc />
    public event Action<ClipboardContent>? Changed;

    /// <summary>
    /// Starts listening on the calling thread, which must be a window thread; null when the clipboard cannot be
    /// listened to, which costs the sessions the clipboard and nothing else.
    /// </summary>
    public static SystemClipboard? TryStart(ILogger log)
    {
        ArgumentNullException.ThrowIfNull(log);
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            log.LogWarning("The clipboard is not shared: this thread is not a window thread");
            return null;
        }

        try
        {
            var clipboard = new SystemClipboard(log, UiThread.Ensure());
            if (!AddClipboardFormatListener(clipboard._listener.Handle))
            {
                var error = Marshal.GetLastWin32Error();
                clipboard._listener.DestroyHandle();
                log.LogWarning("The clipboard is not shared: Windows did not take the listener ({Error})", error);
                return null;
            }

            clipboard._seen = GetClipboardSequenceNumber();
            return clipboard;
        }
        catch (Exception ex) when (ex is Win32Exception or ExternalException or DllNotFoundException or EntryPointNotFoundException)
        {
            log.LogWarning("The clipboard is not shared: {Reason}", ex.Message);
            return null;
        }
    }

    /// <inheritdoc />
    public void Put(ClipboardContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        _thread.Post(_ => Write(content), null);
    }

    /// <inheritdoc />
    public void Refresh() => _thread.Post(_ => Read(), null);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_listener.Handle != IntPtr.Zero)
        {
            RemoveClipboardFormatListener(_listener.Handle);
            _listener.DestroyHandle();
        }
    }

    /// <summary>Reads a clip that changed since the last one seen and tells of it, unless this class wrote it.</summary>
    private void Read()
    {
        if (_disposed)
        {
            return;
        }

        var number = GetClipboardSequenceNumber();
        if (number == _seen)
        {
            return;
        }

        _seen = number;
        if (number == _written)
        {
            return;
        }

        ClipboardContent clip;
        try
        {
            var text = Clipboard.ContainsText(TextDataFormat.UnicodeText) ? Clipboard.GetText(TextDataFormat.UnicodeText) : null;
            var image = Clipboard.GetData(DataFormats.Dib) is MemoryStream stream ? stream.ToArray() : null;
            clip = ClipboardContent.From(text, image is not null && IsUsable(image) ? image : ReadOnlyMemory<byte>.Empty);
        }
        catch (Exception ex) when (ex is ExternalException or ThreadStateException or ArgumentException)
        {
            // Another program holds the clipboard open: the next change reads it again.
            _log.LogInformation("The clipboard could not be read: {Reason}", ex.Message);
            return;
        }

        if (!clip.IsEmpty)
        {
            Changed?.Invoke(clip);
        }
    }

    /// <summary>Puts a clip on the clipboard and remembers the change number it made.</summary>
    private void Write(ClipboardContent content)
    {
        if (_disposed || content.IsEmpty)
        {
            return;
        }

        try
        {
            var data = new DataObject();
            if (content.Text is { } text)
            {
                data.SetData(DataFormats.UnicodeText, text);
            }
            if (!content.Image.IsEmpty)
            {
                data.SetData(DataFormats.Dib, new MemoryStream(content.Image.ToArray()));
            }

            Clipboard.SetDataObject(data, copy: true, retryTimes: 5, retryDelay: 50);
            _written = GetClipboardSequenceNumber();
        }
        catch (ExternalException ex)
        {
            _log.LogInformation("The clip of the remote PC could not be put on the clipboard: {Reason}", ex.Message);
        }
    }

    /// <summary>Whether the picture is one a session can carry.</summary>
    private static bool IsUsable(byte[] image)
    {
        try
        {
            ClipboardContent.FromImage(image);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>The message-only window that receives the clipboard updates.</summary>
    private sealed class Listener : NativeWindow
    {
        private readonly SystemClipboard _owner;

        public Listener(SystemClipboard owner)
        {
            _owner = owner;
            CreateHandle(new CreateParams { Parent = HWND_MESSAGE, Caption = "Galnevia clipboard" });
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_CLIPBOARDUPDATE)
            {
                _owner.Read();
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }
    }
}
