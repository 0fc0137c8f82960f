/*
 * Asks the logged-on user whether a client may connect. It starts a separate window program in the
 * console session, passing the request id, client name and page as arguments, waits for it to exit
 * and reads the word it printed. The word allow gives an allowed answer and deny a plain denial.
 * Anything else, empty output included, gives a denial that tells the client to retry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galnevia.Host.Platform.Processes;
using Galnevia.Host.Runtime;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Runs the question window in the user's console session and reads its verdict: the child
/// writes the word <c>allow</c> or <c>deny</c> to its standard output.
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
        StartedProcess started = NativeProcessLauncher.StartInConsoleSession(_executable, [ask.RequestId, ask.ClientName, ask.Page]);

        await started.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        if (started.ExitCode is not null)
        {
            _log.LogWarning("The connection question's window ended with error {Code}", started.ExitCode);
        }

        // Output is read only after the process exits, and it is trimmed, so a trailing newline
        // does not matter. The comparison is case-sensitive, so "Allow" counts as an unknown
        // verdict.
        string verdict = started.StandardOutput.ReadToEnd().Trim();
        if (verdict == "allow")
        {
            return AskAnswer.Allowed;
        }

        if (verdict != "deny")
        {
            _log.LogWarning(
                "The connection question's window gave the unknown verdict {Verdict}: the client is told to retry",
                verdict);
            return AskAnswer.Denied(true);
        }

        return AskAnswer.Denied(false);
    }

    private readonly string _executable;
    private readonly ILogger _log;
}
