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
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.Storage.FileSystem;
using static Galnevia.Host.Platform.Processes.TokenProcessStart;

namespace Galnevia.Host.Platform.Processes;

/// <summary>Runs programs as SYSTEM in the console session.</summary>
public static class ConsoleSessionLauncher
{
    private const int TokenSessionId = 12;
    private const uint CreateNoWindow = 0x08000000;
    private const int StartfUseStdHandles = 0x00000100;
    private const uint OpenAlways = 4;
    private const uint FileAppendData = 0x4;
    private const uint Synchronize = 0x00100000;
    private const uint Infinite = 0xFFFFFFFF;

    /// <summary>
    /// Starts the program in the console session and, with a wait, waits for it. The result names
    /// the process, the session it runs in, whether the wait ran out and the exit code once it ended.
    /// </summary>
    /// <exception cref="InvalidOperationException">No session is attached to the console.</exception>
    /// <exception cref="Win32Exception">Windows refused a step.</exception>
    public static unsafe LaunchResult RunAsSystem(LaunchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var session = ConsoleSession.ActiveSessionId;
        if (session == NoSession)
        {
            throw new InvalidOperationException("No session is attached to the console.");
        }

        HANDLE ownToken;
        if (!PInvoke.OpenProcessToken(PInvoke.GetCurrentProcess(), (TOKEN_ACCESS_MASK)TokenAllAccess, &ownToken))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "The token of this process could not be opened");
        }

        using (var own = new SafeAccessTokenHandle(ownToken.Value))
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

    private static unsafe LaunchResult Start(LaunchRequest request, SafeAccessTokenHandle token, uint session)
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
        var handle = new HANDLE(information.Process);
        PInvoke.CloseHandle(new HANDLE(information.Thread));
        if (request.WaitTimeout is not { } wait)
        {
            return new LaunchResult(information.ProcessId, session, TimedOut: false, ExitCode: null);
        }

        var milliseconds = wait == Timeout.InfiniteTimeSpan ? Infinite : (uint)Math.Clamp(wait.TotalMilliseconds, 0, Infinite - 1);
        if (PInvoke.WaitForSingleObject(handle, milliseconds) == WAIT_EVENT.WAIT_TIMEOUT)
        {
            if (request.KillOnTimeout)
            {
                PInvoke.TerminateProcess(handle, unchecked((uint)-1));
            }

            return new LaunchResult(information.ProcessId, session, TimedOut: true, ExitCode: null);
        }

        uint code;
        return new LaunchResult(information.ProcessId, session, TimedOut: false,
            PInvoke.GetExitCodeProcess(handle, &code) ? code : null);
    }

    /// <summary>An inheritable handle appending to the file, or null where none is named.</summary>
    private static unsafe SafeFileHandle? OpenOutput(string? path)
    {
        if (path is null)
        {
            return null;
        }

        var attributes = new SECURITY_ATTRIBUTES { nLength = (uint)sizeof(SECURITY_ATTRIBUTES), bInheritHandle = true };
        HANDLE opened;
        fixed (char* name = path)
        {
            opened = PInvoke.CreateFile(name, FileAppendData | Synchronize, FILE_SHARE_MODE.FILE_SHARE_READ | FILE_SHARE_MODE.FILE_SHARE_WRITE,
                &attributes, (FILE_CREATION_DISPOSITION)OpenAlways, 0, default);
        }

        var handle = new SafeFileHandle(opened.Value, ownsHandle: true);
        return handle.IsInvalid ? throw new Win32Exception(Marshal.GetLastPInvokeError(), $"'{path}' could not be opened") : handle;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetTokenInformation(SafeAccessTokenHandle token, int informationClass, ref uint information, int length);

}
