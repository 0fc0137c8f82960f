/*
 * Gathers facts about the input desktop and the machine for reporting: the foreground window, read
 * through InputDesktop.RunAttached on a thread attached to the input desktop, the time since the
 * last input, and one line of text on the power source and memory load. A failed system call shows
 * as null or an empty string rather than an exception, except where RunAttached cannot attach its
 * thread.
 */
using System.Diagnostics;
using System.Globalization;
using Galnevia.Host.Platform.Native;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Power;
using Windows.Win32.System.SystemInformation;
using Windows.Win32.UI.Input.KeyboardAndMouse;

namespace Galnevia.Host.Platform.Sessions;

/// <summary>
///     What the input desktop and the machine have to say beyond the screen itself - the foreground
///     window and whether it hangs, how long since the last input, the machine's power and memory.
/// </summary>
/// <remarks>
///     The foreground window is read on a thread attached to the input desktop, since
///     GetForegroundWindow answers about the calling thread's desktop.
/// </remarks>
public static class DesktopFacts
{
    /// <summary>
    ///     The foreground window of the input desktop, or <c>null</c> where there is none.
    /// </summary>
    public static ForegroundWindow? Foreground()
    {
        return InputDesktop.RunAttached(_ => ReadForeground());
    }

    /// <summary>
    ///     How long since the last input in the calling session, or <c>null</c> where it can't be read.
    /// </summary>
    public static unsafe TimeSpan? SinceLastInput()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)sizeof(LASTINPUTINFO) };
        if (!PInvoke.GetLastInputInfo(&info))
        {
            return null;
        }

        // Both counts are milliseconds since boot; subtracting as int and casting to uint survives
        // the counter wrapping. Example: dwTime 0xFFFFFF00 reads as -256, and with TickCount at
        // 100 the result is 356 ms.
        return TimeSpan.FromMilliseconds((uint)(Environment.TickCount - (int)info.dwTime));
    }

    /// <summary>
    ///     What's known about the machine's power and memory - "on the battery, 12 %" rather than a
    ///     window title - or an empty string where nothing could be read.
    /// </summary>
    public static unsafe string PowerAndMemory()
    {
        var facts = new List<string>();
        var power = default(SYSTEM_POWER_STATUS);
        if (PInvoke.GetSystemPowerStatus(&power))
        {
            // ACLineStatus 0 means offline and 1 online; any other value reports the source as
            // unknown.
            facts.Add(power.ACLineStatus switch
            {
                0 => string.Create(CultureInfo.InvariantCulture,
                    $"on the battery, {power.BatteryLifePercent} %"),
                1 => "on the mains",
                _ => "power source unknown"
            });
        }

        var memory = new MEMORYSTATUSEX { dwLength = (uint)sizeof(MEMORYSTATUSEX) };
        if (PInvoke.GlobalMemoryStatusEx(&memory))
        {
            // Byte counts divide by 1048576 into whole megabytes, so 8589934592 bytes free reads
            // as 8192 MB.
            facts.Add(string.Create(CultureInfo.InvariantCulture,
                $"memory {memory.dwMemoryLoad} % in use, {memory.ullAvailPhys / 1048576} MB free of {memory.ullTotalPhys / 1048576} MB"));
        }

        // With neither read succeeding the list is empty and the join gives an empty string.
        return string.Join(", ", facts);
    }

    private static unsafe ForegroundWindow? ReadForeground()
    {
        const int maximumClassNameCharacters = 128;
        const int maximumTitleCharacters = 256;

        var window = PInvoke.GetForegroundWindow();
        if (window.IsNull)
        {
            return null;
        }

        uint processId = 0;
        // The return value is ignored; processId stays 0 where the window's owner can't be found.
        PInvoke.GetWindowThreadProcessId(window, &processId);

        // Both buffers live on the stack; a title longer than 255 characters comes back cut short,
        // since the last slot holds the terminator.
        var className = stackalloc char[maximumClassNameCharacters];
        var classNameLength = PInvoke.GetClassName(window, new PWSTR(className), maximumClassNameCharacters);
        var title = stackalloc char[maximumTitleCharacters];
        var titleLength = PInvoke.InternalGetWindowText(window, new PWSTR(title), maximumTitleCharacters);

        // A negative length from a failed call is clamped to 0, giving an empty string instead of
        // an exception.
        return new ForegroundWindow(
            new string(title, 0, Math.Max(0, titleLength)),
            new string(className, 0, Math.Max(0, classNameLength)),
            (int)processId,
            ProcessName((int)processId),
            PInvoke.IsHungAppWindow(window));
    }

    private static string ProcessName(int processId)
    {
        try
        {
            // Disposing releases the process handle once the name has been read.
            using var process = Process.GetProcessById(processId);
            return process.ProcessName;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            // A process id that no longer matches a running process gives an empty name rather
            // than an exception.
            return string.Empty; // exited between the window and the question
        }
    }

}
