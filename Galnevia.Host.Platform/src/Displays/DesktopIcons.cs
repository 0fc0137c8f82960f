/*
 * The seam the icon shepherd moves desktop icons through, and its Windows side: the icons are the
 * items of the shell's list view (SysListView32 under SHELLDLL_DefView). Names and positions are
 * read through a buffer in Explorer's process; a position is set with LVM_SETITEMPOSITION, which
 * takes it in the message itself. List-view coordinates start at the virtual screen's top-left
 * corner and are turned into desktop coordinates both ways. Work and monitors go through
 * DesktopWindows, so icons are read on the shown desktop like the windows are.
 */
using System.Runtime.InteropServices;
using System.Text;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Threading;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Galnevia.Host.Platform.Displays;

/// <summary>The icons of the shown desktop.</summary>
public interface IDesktopIcons
{
    /// <summary>Runs <paramref name="work"/> on a thread attached to the shown desktop.</summary>
    Task OnDesktop(Action work);

    /// <summary>The monitors, in the order Windows lists them.</summary>
    IReadOnlyList<DesktopMonitor> Monitors();

    /// <summary>The icons and the grid spacing, or null when no desktop shows icons (nobody signed in, Explorer not answering).</summary>
    DesktopIconView? Read();

    /// <summary>Moves the icons; returns how many moves the shell took.</summary>
    int Apply(IReadOnlyList<IconMove> moves);
}

/// <summary>The desktop icons of Explorer's list view.</summary>
public sealed class DesktopIcons : IDesktopIcons
{
    private const uint LvmGetItemCount = 0x1004;
    private const uint LvmSetItemPosition = 0x100F;
    private const uint LvmGetItemPosition = 0x1010;
    private const uint LvmGetItemSpacing = 0x1033;
    private const uint LvmGetItemTextW = 0x1073;
    private const uint ProcessAccess = 0x0008 | 0x0010 | 0x0020 | 0x0400; // VM_OPERATION, VM_READ, VM_WRITE, QUERY_INFORMATION
    private const int TextChars = 260;

    /// <summary>One buffer in Explorer serves the point, the LVITEM and its text in turn.</summary>
    private const int BufferBytes = 64 + TextChars * 2;

    private readonly IDesktopWindows _windows;

    public DesktopIcons(IDesktopWindows? windows = null) => _windows = windows ?? new DesktopWindows();

    public Task OnDesktop(Action work) => _windows.OnDesktop(work);

    public IReadOnlyList<DesktopMonitor> Monitors() => _windows.Monitors();

    public DesktopIconView? Read()
    {
        var view = FindListView();
        if (view == 0)
        {
            return null;
        }

        var count = (int)SendMessage(view, LvmGetItemCount, 0, 0);
        var spacing = (long)SendMessage(view, LvmGetItemSpacing, 0, 0);
        var origin = VirtualOrigin();
        return InExplorer(view, (process, remote) =>
        {
            var icons = new List<DesktopIcon>(count);
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            var local = new byte[BufferBytes];
            for (var index = 0; index < count; index++)
            {
                if (SendMessage(view, LvmGetItemPosition, index, remote) == 0
                    || !ReadProcessMemory(process, remote, local, 8, out _))
                {
                    continue;
                }

                var x = BitConverter.ToInt32(local, 0);
                var y = BitConverter.ToInt32(local, 4);
                var key = KeyOf(ItemText(process, view, remote, index, local), seen);
                icons.Add(new DesktopIcon(key, new PixelPoint(x + origin.X, y + origin.Y)));
            }

            return new DesktopIconView(icons, (int)(spacing & 0xFFFF), (int)((spacing >> 16) & 0xFFFF));
        });
    }

    public int Apply(IReadOnlyList<IconMove> moves)
    {
        ArgumentNullException.ThrowIfNull(moves);
        var view = FindListView();
        if (view == 0 || moves.Count == 0)
        {
            return 0;
        }

        // The moves name icons by key, so the list is read again to find each one's index now.
        var indexes = IndexesByKey(view);
        var origin = VirtualOrigin();
        var taken = 0;
        foreach (var move in moves)
        {
            if (!indexes.TryGetValue(move.Icon.Key, out var index))
            {
                continue;
            }

            var x = move.To.X - origin.X;
            var y = move.To.Y - origin.Y;
            if (SendMessage(view, LvmSetItemPosition, index, (nint)((y << 16) | (x & 0xFFFF))) != 0)
            {
                taken++;
            }
        }

        return taken;
    }

    private static Dictionary<IconKey, int> IndexesByKey(nint view) =>
        InExplorer(view, (process, remote) =>
        {
            var result = new Dictionary<IconKey, int>();
            var local = new byte[BufferBytes];
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            var count = (int)SendMessage(view, LvmGetItemCount, 0, 0);
            for (var index = 0; index < count; index++)
            {
                result[KeyOf(ItemText(process, view, remote, index, local), seen)] = index;
            }

            return result;
        }) ?? [];

    /// <summary>
    /// Runs <paramref name="work"/> with the list view's process (Explorer) opened and a buffer of
    /// <see cref="BufferBytes"/> in it; null when the process cannot be opened.
    /// </summary>
    private static T? InExplorer<T>(nint view, Func<HANDLE, nint, T> work)
        where T : class
    {
        PInvoke.GetWindowThreadProcessId((HWND)view, out var processId);
        var process = PInvoke.OpenProcess((PROCESS_ACCESS_RIGHTS)ProcessAccess, false, processId);
        if (process.IsNull)
        {
            return null;
        }

        var remote = VirtualAllocEx(process, 0, BufferBytes, 0x1000 | 0x2000, 0x04);
        try
        {
            return work(process, remote);
        }
        finally
        {
            VirtualFreeEx(process, remote, 0, 0x8000);
            PInvoke.CloseHandle(process);
        }
    }

    /// <summary>The key of an icon by its name: names may repeat, and each repeat gets the next occurrence number.</summary>
    private static IconKey KeyOf(string name, Dictionary<string, int> seen)
    {
        seen[name] = seen.TryGetValue(name, out var before) ? before + 1 : 0;
        return new IconKey(name, seen[name]);
    }

    /// <summary>The text of one item, read through an LVITEMW placed in Explorer's buffer with its text after it.</summary>
    private static string ItemText(HANDLE process, nint view, nint remote, int index, byte[] local)
    {
        Array.Clear(local);
        var item = new byte[64];
        // LVITEMW (64-bit layout): mask, iItem, iSubItem, state, stateMask, pad, pszText, cchTextMax.
        BitConverter.GetBytes(0x0001u).CopyTo(item, 0);
        BitConverter.GetBytes(index).CopyTo(item, 4);
        BitConverter.GetBytes((long)(remote + 64)).CopyTo(item, 24);
        BitConverter.GetBytes(TextChars).CopyTo(item, 32);
        if (!WriteProcessMemory(process, remote, item, item.Length, out _))
        {
            return string.Empty;
        }

        var chars = (int)SendMessage(view, LvmGetItemTextW, index, remote);
        if (chars <= 0 || !ReadProcessMemory(process, remote + 64, local, Math.Min(chars, TextChars) * 2, out _))
        {
            return string.Empty;
        }

        return Encoding.Unicode.GetString(local, 0, Math.Min(chars, TextChars) * 2);
    }

    /// <summary>The shell's list view: under Progman, or under the WorkerW that holds the wallpaper slideshow.</summary>
    private static nint FindListView()
    {
        var defView = FindWindowEx(FindWindow("Progman", null), 0, "SHELLDLL_DefView", null);
        for (nint worker = 0; defView == 0;)
        {
            worker = FindWindowEx(0, worker, "WorkerW", null);
            if (worker == 0)
            {
                return 0;
            }

            defView = FindWindowEx(worker, 0, "SHELLDLL_DefView", null);
        }

        return FindWindowEx(defView, 0, "SysListView32", null);
    }

    private static PixelPoint VirtualOrigin() =>
        new(PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_XVIRTUALSCREEN), PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_YVIRTUALSCREEN));

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string? className, string? title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindowEx(nint parent, nint after, string? className, string? title);
    [DllImport("user32.dll")] private static extern nint SendMessage(nint window, uint message, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] private static extern nint VirtualAllocEx(HANDLE process, nint address, nuint size, uint type, uint protect);
    [DllImport("kernel32.dll")] private static extern bool VirtualFreeEx(HANDLE process, nint address, nuint size, uint type);
    [DllImport("kernel32.dll")] private static extern bool ReadProcessMemory(HANDLE process, nint address, byte[] buffer, int size, out nint read);
    [DllImport("kernel32.dll")] private static extern bool WriteProcessMemory(HANDLE process, nint address, byte[] buffer, int size, out nint written);
}
