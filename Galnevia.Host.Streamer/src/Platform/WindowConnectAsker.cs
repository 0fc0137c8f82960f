/*
 * Asks the logged-on user whether a client may connect. It starts the question window, this
 * program with the prompt's own words (ConnectAskWords), as the user signed in at the console,
 * waits for it to exit and reads the answer from its exit code. A window that outlives the
 * question's wait by the grace period is killed and counts as not answered, and nobody signed in
 * at the console is an answer of its own.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Galnevia.Host.Platform.Processes;
using Galnevia.Host.Runtime;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Runs the question window in the user's console session and reads its verdict: the child
/// ends with the exit code of the answer (<see cref="ConnectAskWords.AnswerOf"/>).
/// </summary>
internal sealed class WindowConnectAsker : IConnectAsker
{
    private const int ErrorNoToken = 1008;

    /// <summary>The grace period between answering the window and killing its process.</summary>
    private static readonly TimeSpan Grace = TimeSpan.FromSeconds(1);

    public WindowConnectAsker(string executable, ILogger log)
    {
        ArgumentException.ThrowIfNullOrEmpty(executable);
        _executable = executable;
        _log = log;
    }

    public async Task<AskAnswer> AskAsync(ConnectAsk ask, CancellationToken cancellationToken)
    {
        StartedProcess started;
        try
        {
            started = NativeProcessLauncher.StartInConsoleSession(_executable, ConnectAskWords.Arguments(ask, DateTimeOffset.UtcNow));
        }
        catch (Win32Exception error) when (error.NativeErrorCode == ErrorNoToken)
        {
            return AskAnswer.NobodySignedIn;
        }

        using (started)
        {
            // The window closes itself at the deadline it was given; the grace covers its closing.
            var wait = TimeSpan.FromSeconds(Math.Clamp(ask.Wait.TotalSeconds, 1, ConnectAskWords.MaxSeconds)) + Grace;
            uint? exitCode;
            try
            {
                exitCode = await started.WaitForExitAsync(wait, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A question taken away takes its window with it.
                started.Kill();
                throw;
            }

            if (exitCode is not { } code)
            {
                started.Kill();
                _log.LogWarning("The connection question's window did not close after {Seconds} s: the client is told to retry",
                    wait.TotalSeconds);
                return AskAnswer.NotAnswered;
            }

            var answer = ConnectAskWords.AnswerOf(code);
            if (answer == AskAnswer.Unavailable)
            {
                _log.LogWarning("The connection question's window ended with error {Code}", code);
            }

            return answer;
        }
    }

    private readonly string _executable;
    private readonly ILogger _log;
}
