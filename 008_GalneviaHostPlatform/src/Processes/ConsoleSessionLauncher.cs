/*
 * Starts a program as SYSTEM in the session attached to the console, from a service that runs as
 * LocalSystem in session 0: this process's token is duplicated, moved into the console session and
 * handed to CreateProcessAsUser with the interactive desktop. Standard output and error go to the
 * named files. With a wait, the run is waited for and, past the wait, killed where asked to.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Galnevia.Host.Platform.Sessions;
using Microsoft.Win32.SafeHandles;
using static Galnevia.Host.Platform.Processes.TokenProcessStart;

namespace Galnevia.Host.Platform.Processes;

/// <summary>Runs programs as SYSTEM in the console session.</summary>
public static class ConsoleSessionLauncher
{
    private const int TokenSessionId = 12;
    private const uint CreateNoWindow = 0x08000000;
    private const int StartfUseStdHandles = 0x00000100;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareReadWrite = 0x3;
    private const uint OpenAlways = 4;
    private const uint FileAppendData = 0x4;
    private const uint Synchronize = 0x00100000;
    private const uint WaitTimeout = 0x102;
    private const uint Infinite = 0xFFFFFFFF;

    /// <summary>
    /// Starts the program in the console session and, with a wait, waits for it. The result names
    /// the process, the session it runs in, whether the wait ran out and the exit code once it ended.
    /// </summary>
    /// <exception cref="InvalidOperationException">No session is attached to the console.</exception>
    /// <exception cref="Win32Exception">Windows refused a step.</exception>
    public static LaunchResult RunAsSystem(LaunchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var session = ConsoleSession.ActiveSessionId;
        if (session == NoSession)
        {
            throw new InvalidOperationException("No session is attached to the console.");
        }

        if (!OpenProcessToken(GetCurrentProcess(), TokenAllAccess, out var own))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "The token of this process could not be opened");
        }

        using (own)
        {
            if (!DuplicatePrimary(own, out var token))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "The token of this process could not be duplicated");
            }

            using (token)
            {
                if (!SetTokenInformation(token, TokenSessionId, ref session, sizeof(uint)))
                {
                    throw new Win32Exception(Marshal.GetLastPInvokeError(), $"The token could not be moved into session {session}");
                }

                return Start(request, token, session);
            }
        }
    }

    private static LaunchResult Start(LaunchRequest request, SafeAccessTokenHandle token, uint session)
    {
        using var output = OpenOutput(request.StdOutPath);
        using var error = request.StdErrPath is not null && request.StdErrPath == request.StdOutPath ? null : OpenOutput(request.StdErrPath);
        var errorHandle = error ?? output;

        var startup = new StartupInfo
        {
            Size = Marshal.SizeOf<StartupInfo>(),
            Desktop = "winsta0\\default",
        };
        if (output is not null || errorHandle is not null)
        {
            startup.Flags = StartfUseStdHandles;
            startup.StdOutput = output?.DangerousGetHandle() ?? IntPtr.Zero;
            startup.StdError = errorHandle?.DangerousGetHandle() ?? IntPtr.Zero;
        }

        if (!CreateProcessAsUser(token, request.ExecutablePath, CommandLine(request.ExecutablePath, request.Arguments), IntPtr.Zero, IntPtr.Zero,
                inheritHandles: output is not null || errorHandle is not null, CreateUnicodeEnvironment | CreateNoWindow,
                IntPtr.Zero, request.WorkingDirectory, ref startup, out var information))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), $"'{request.ExecutablePath}' could not be started in session {session}");
        }

        using var process = new SafeProcessHandle(information.Process, ownsHandle: true);
        CloseHandle(information.Thread);
        if (request.WaitTimeout is not { } wait)
        {
            return new LaunchResult(information.ProcessId, session, TimedOut: false, ExitCode: null);
        }

        var milliseconds = wait == Timeout.InfiniteTimeSpan ? Infinite : (uint)Math.Clamp(wait.TotalMilliseconds, 0, Infinite - 1);
        if (WaitForSingleObject(process, milliseconds) == WaitTimeout)
        {
            if (request.KillOnTimeout)
            {
                TerminateProcess(process, unchecked((uint)-1));
            }

            return new LaunchResult(information.ProcessId, session, TimedOut: true, ExitCode: null);
        }

        return new LaunchResult(information.ProcessId, session, TimedOut: false,
            GetExitCodeProcess(process, out var code) ? code : null);
    }

    /// <summary>An inheritable handle appending to the file, or null where none is named.</summary>
    private static SafeFileHandle? OpenOutput(string? path)
    {
        if (path is null)
        {
            return null;
        }

        var attributes = new SecurityAttributes { Length = Marshal.SizeOf<SecurityAttributes>(), Inherit = 1 };
        var handle = CreateFileW(path, FileAppendData | Synchronize, FileShareReadWrite, ref attributes, OpenAlways, 0, IntPtr.Zero);
        return handle.IsInvalid ? throw new Win32Exception(Marshal.GetLastPInvokeError(), $"'{path}' could not be opened") : handle;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        public int Length;
        public IntPtr Descriptor;
        public int Inherit;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetTokenInformation(SafeAccessTokenHandle token, int informationClass, ref uint information, int length);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string fileName, uint access, uint share, ref SecurityAttributes attributes,
        uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint exitCode);
}
