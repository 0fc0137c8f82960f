/*
 * Writes a minidump of another process for a hang report: a file name of its own in the
 * diagnostics folder, the dump taken on a thread of its own and waited for only so long, and the
 * files a crashed run left behind cleared before the next one is written.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Galnevia.Host.Service.Setup.Drivers;
using Microsoft.Win32.SafeHandles;

namespace Galnevia.Host.Service.Diagnostics;

/// <summary>Minidumps of a hung process.</summary>
public static class ProcessDump
{
    /// <summary>The start of the name of every file written here, so that leftovers can be found.</summary>
    private const string Prefix = "evidence-";

    /// <summary>Data segments, handle data, thread info and unloaded modules: enough to read the stacks.</summary>
    private const uint DumpType = 0x1 | 0x4 | 0x20 | 0x1000;

    /// <summary>A file name of its own in the folder, with the extension given.</summary>
    public static string NewFile(string folder, string extension) =>
        Path.Combine(folder, Prefix + Guid.NewGuid().ToString("N") + extension);

    /// <summary>Deletes what an earlier run left of its dumps and snapshots.</summary>
    public static void ClearLeftovers(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(folder, Prefix + "*"))
        {
            Delete(file);
        }
    }

    /// <summary>Deletes a file, whatever became of it.</summary>
    public static void Delete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cleared by the next ClearLeftovers.
        }
    }

    /// <summary>
    /// Dumps the process into the file. Returns the dump's size, or why there is none; a dump not
    /// finished within the wait is left to finish on its own thread and counted as not written.
    /// </summary>
    public static (long? Size, string? Failure) Attempt(int processId, string path, TimeSpan wait)
    {
        string? failure;
        try
        {
            failure = TimeLimitedCall.Run(() => Write(processId, path), wait, "process-dump");
        }
        catch (TimeoutException)
        {
            return (null, $"the dump did not finish within {wait.TotalSeconds:0} s");
        }

        if (failure is not null)
        {
            Delete(path);
            return (null, failure);
        }

        try
        {
            return (new FileInfo(path).Length, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>Dumps the process into the file; null when it was written, otherwise why not.</summary>
    private static string? Write(int processId, string path)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            using var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            return MiniDumpWriteDump(process.SafeHandle, (uint)processId, file.SafeFileHandle, DumpType,
                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero)
                ? null
                : $"MiniDumpWriteDump failed (0x{Marshal.GetLastPInvokeError():X8})";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException
                                       or UnauthorizedAccessException or System.ComponentModel.Win32Exception
                                       or DllNotFoundException or EntryPointNotFoundException)
        {
            return ex.Message;
        }
    }

    [DllImport("dbghelp.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool MiniDumpWriteDump(SafeProcessHandle process, uint processId, SafeFileHandle file, uint dumpType,
        IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);
}
