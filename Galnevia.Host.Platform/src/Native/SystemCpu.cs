/*
 * Samples the cumulative system idle, kernel and user times through GetSystemTimes and returns
 * busy and total time; a failed call throws through Win32.LastError.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using Windows.Win32;

namespace Galnevia.Host.Platform.Native;

/// <summary>
/// P/Invoke wrapper for system-wide CPU time (<c>GetSystemTimes</c>).
/// </summary>
public static class SystemCpu
{
    /// <summary>
    /// The busy (total minus idle) and total (kernel + user, which includes idle) CPU time
    /// accumulated so far since boot.
    /// </summary>
    public static unsafe (TimeSpan Busy, TimeSpan Total) Sample()
    {
        FILETIME idle, kernel, user;
        if (!PInvoke.GetSystemTimes(&idle, &kernel, &user))
        {
            throw Win32.LastError("GetSystemTimes");
        }

        // FILETIME counts 100-nanosecond units, the same unit as TimeSpan ticks, so no scaling is
        // needed. Idle time is included in kernel time, which is why busy is total minus idle.
        long total = Ticks(kernel) + Ticks(user);
        return (TimeSpan.FromTicks(total - Ticks(idle)), TimeSpan.FromTicks(total));
    }

    /// <summary>
    /// The low half is cast to uint because FILETIME stores it as int. A low part of 0xFFFFFFFF
    /// would otherwise sign-extend and set every bit of the high word.
    /// </summary>
    private static long Ticks(FILETIME time) => ((long)time.dwHighDateTime << 32) | (uint)time.dwLowDateTime;
}
