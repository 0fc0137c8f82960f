/*
 * Runs a blocking body on a fresh named background thread and bridges its outcome into a task. The
 * RunStep overloads wait for that task under a token and fold every outcome into a StepResult.
 */
using Galnevia.Host.Core;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Runs work on a background thread of its own and hands back its result as a task.
/// </summary>
internal static class DedicatedThread
{
    public static Task<T> Run<T>(string name, Func<T> body)
    {
        // Continuations run asynchronously, so code awaiting the task does not resume on the
        // dedicated thread inside SetResult.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            try
            {
                done.SetResult(body());
            }
            catch (Exception failure)
            {
                done.SetException(failure);
            }
        })
        {
            // A background thread does not keep the process alive if the body never returns.
            IsBackground = true,
            Name = name,
        }.Start();
        return done.Task;
    }

    public static async ValueTask<StepResult> RunStep(
        string name,
        Func<StepResult> body,
        CancellationToken cancellationToken)
    {
        try
        {
            // The token ends only the wait: the thread keeps running and its late result is
            // dropped.
            return await Run(name, body).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return StepResult.Timeout(name + " did not finish in time");
        }
        catch (Exception failure)
        {
            // Any other failure, including one thrown by the body, becomes a Failure prefixed with
            // the step name.
            return StepResult.Failure(name + ": " + failure.Message);
        }
    }

    public static async ValueTask<StepResult<T>> RunStep<T>(
        string name,
        Func<StepResult<T>> body,
        CancellationToken cancellationToken)
    {
        try
        {
            return await Run(name, body).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return StepResult<T>.Timeout(name + " did not finish in time");
        }
        catch (Exception failure)
        {
            return StepResult<T>.Failure(name + ": " + failure.Message);
        }
    }
}
