/*
 * The two times of this machine the page of this PC reads: when the current boot began, and when
 * a process started. Neither throws: a time Windows will not give is null, or for the boot the
 * clock less the time since the boot.
 */
using System.Diagnostics;

namespace Galnevia.Client.ThisPc;

/// <summary>When the current boot of Windows began.</summary>
internal static class WindowsBootTime
{
    /// <summary>The start of this boot, read on <paramref name="clock"/>: its time less the time since the boot.</summary>
    public static DateTimeOffset Now(TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        return clock.GetUtcNow() - TimeSpan.FromMilliseconds(Environment.TickCount64);
    }
}

/// <summary>When processes of this machine started.</summary>
internal static class MachineTimes
{
    /// <summary>When the process started; null once it is gone or where Windows does not say (a service of another account).</summary>
    public static DateTimeOffset? StartOfProcess(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                                               or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }
    }
}
