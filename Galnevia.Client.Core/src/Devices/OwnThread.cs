/*
 * Runs a device's work on a dedicated background thread and returns a task that completes when the
 * work ends, whether it returns or throws. If the thread cannot be created or started because
 * memory runs out or the start fails, the same wrapped work is queued to the thread pool instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galnevia.Client.Core.Devices;

/// <summary>
///   One background thread of its own for a device, whose end can be awaited. If the
///   thread cannot be created, the work runs on the thread pool instead.
/// </summary>
internal static class OwnThread
{
    public static Task Start(string name, Action work)
    {
        // Continuations run asynchronously, so a caller awaiting the task does not resume on the
        // device's thread from inside finally.
        TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);

        void Run()
        {
            try
            {
                work();
            }
            catch
            {
                // An exception of the device's own must not take the client down with it.
            }
            finally
            {
                done.TrySetResult();
            }
        }

        try
        {
            Thread thread = new(Run) { IsBackground = true, Name = name };
            thread.Start();
        }
        catch (Exception failure) when (failure is OutOfMemoryException or ThreadStartException)
        {
            ThreadPool.UnsafeQueueUserWorkItem(static run => run(), (Action)Run, false);
        }

        return done.Task;
    }
}
