/*
 * Wraps the native handle of a started process so that callers can await its exit with a timeout
 * and cancellation, read its exit code, or terminate it. The instance owns the handle, and Dispose
 * closes it. LaunchResult carries the process and session ids, the timeout flag and an optional
 * exit code.
 */
using Galnevia.Host.Platform.Native;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace Galnevia.Host.Platform.Processes;

public sealed record LaunchResult(
    uint ProcessId,
    uint SessionId,
    bool TimedOut,
    uint? ExitCode);

public sealed class StartedProcess : IDisposable
{
    private readonly SafeProcessHandle _handle;

    internal StartedProcess(SafeProcessHandle handle, uint id)
    {
        _handle = handle;
        Id = id;
    }

    public uint Id { get; }

    public async Task<uint?> WaitForExitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The wait handle does not own the process handle, so disposing it leaves _handle open.
        using var handle = new ProcessWaitHandle(_handle);
        var ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // This is registered to run once; the callback yields true when the process signals and
        // false on timeout.
        var registration = ThreadPool.RegisterWaitForSingleObject(
            handle,
            (_, timedOut) => ended.TrySetResult(!timedOut),
            null,
            timeout,
            true);
        try
        {
            using var cancellation = cancellationToken.Register(
                () => ended.TrySetCanceled(cancellationToken));
            // Cancellation makes this await throw instead; false means the timeout elapsed, which
            // is returned as null.
            if (!await ended.Task.ConfigureAwait(false))
            {
                return null;
            }
        }
        finally
        {
            registration.Unregister(null);
        }
        return ExitCode();
    }

    public void Kill() => PInvoke.TerminateProcess(new HANDLE(_handle.DangerousGetHandle()), uint.MaxValue - 1);
    public void Dispose() => _handle.Dispose();

    private unsafe uint ExitCode()
    {
        uint code = 0;
        if (!(bool)PInvoke.GetExitCodeProcess(new HANDLE(_handle.DangerousGetHandle()), &code))
        {
            throw Win32.LastError("GetExitCodeProcess");
        }
        return code;
    }

    private sealed class ProcessWaitHandle : WaitHandle
    {
        public ProcessWaitHandle(SafeProcessHandle process) =>
            SafeWaitHandle = new SafeWaitHandle(process.DangerousGetHandle(), false);
    }
}
