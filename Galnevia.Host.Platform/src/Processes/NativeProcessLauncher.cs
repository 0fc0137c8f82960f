/*
 * Starts a program as the user signed in at the console, on that user's interactive desktop, from
 * a process that runs as SYSTEM: the session's user token is asked for (with SeTcbPrivilege turned
 * on where it is held but off), made a primary token, given the user's own environment and handed
 * to CreateProcessAsUser. The started process is handed back as a StartedProcess that owns its
 * handle.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Galnevia.Host.Platform.Camera;
using Galnevia.Host.Platform.Sessions;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;
using static Galnevia.Host.Platform.Processes.TokenProcessStart;

namespace Galnevia.Host.Platform.Processes;

/// <summary>Starts programs as the user signed in at the console.</summary>
public static class NativeProcessLauncher
{
    /// <summary>What WTSQueryUserToken says for a session nobody is signed in to.</summary>
    public const int ErrorNoToken = 1008;

    private const int ErrorPrivilegeNotHeld = 1314;

    /// <summary>
    /// Starts <paramref name="executable"/> with <paramref name="arguments"/> as the console's user,
    /// on <c>winsta0\default</c>.
    /// </summary>
    /// <exception cref="Win32Exception">
    /// Windows refused a step; <see cref="ErrorNoToken"/> when nobody is signed in at the console.
    /// </exception>
    public static StartedProcess StartInConsoleSession(string executable, IReadOnlyList<string> arguments)
    {
        ArgumentException.ThrowIfNullOrEmpty(executable);
        ArgumentNullException.ThrowIfNull(arguments);
        var session = ConsoleSession.ActiveSessionId;
        if (session == NoSession)
        {
            throw new Win32Exception(ErrorNoToken, "No session is attached to the console.");
        }

        using var user = UserToken(session);
        if (!DuplicatePrimary(user, out var token))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "The token of the console's user could not be duplicated");
        }

        using (token)
        {
            // Without its own environment the program would see SYSTEM's profile folders.
            if (!CreateEnvironmentBlock(out var environment, token, false))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "The environment of the console's user could not be made");
            }

            try
            {
                var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = "winsta0\\default" };
                if (!CreateProcessAsUser(token, executable, CommandLine(executable, arguments), IntPtr.Zero, IntPtr.Zero, false,
                        CreateUnicodeEnvironment, environment, Path.GetDirectoryName(executable), ref startup, out var information))
                {
                    throw new Win32Exception(Marshal.GetLastPInvokeError(), $"'{executable}' could not be started in session {session}");
                }

                PInvoke.CloseHandle(new HANDLE(information.Thread));
                return new StartedProcess(new SafeProcessHandle(information.Process, ownsHandle: true), information.ProcessId);
            }
            finally
            {
                DestroyEnvironmentBlock(environment);
            }
        }
    }

    /// <summary>The token of the user signed in to the session.</summary>
    private static unsafe SafeAccessTokenHandle UserToken(uint session)
    {
        HANDLE token;
        if (PInvoke.WTSQueryUserToken(session, &token))
        {
            return new SafeAccessTokenHandle(token.Value);
        }

        var error = Marshal.GetLastPInvokeError();
        // The call takes SeTcbPrivilege; where it is held but not turned on, it is turned on and
        // the token asked for again, and the retry's error is the one that counts.
        if (error == ErrorPrivilegeNotHeld && VirtualCameraSection.EnablePrivilege("SeTcbPrivilege"))
        {
            if (PInvoke.WTSQueryUserToken(session, &token))
            {
                return new SafeAccessTokenHandle(token.Value);
            }

            error = Marshal.GetLastPInvokeError();
        }

        throw new Win32Exception(error, error == ErrorNoToken
            ? "Nobody is signed in at the console"
            : "The token of the console's user could not be had");
    }

    [DllImport("userenv.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, SafeAccessTokenHandle token,
        [MarshalAs(UnmanagedType.Bool)] bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);
}
