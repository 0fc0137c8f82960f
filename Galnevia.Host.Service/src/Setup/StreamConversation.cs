/*
 * Carries the setup conversation as protocol lines over any pair of reader and writer. Progress,
 * log and result go out as single lines, and a code request sends its question and then waits for
 * a line of type code. A lock keeps lines from concurrent senders whole.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Galnevia.Host.Service.Setup;

/// <summary>
/// A conversation that talks over streams: the protocol lines go out over the writer and the
/// answers come back over the reader.
/// </summary>
internal sealed class StreamConversation : ISetupConversation
{
    private readonly TextReader _input;

    private readonly TextWriter _output;

    private readonly object _writing = new();

    public StreamConversation(TextReader input, TextWriter output)
    {
        _input = input;
        _output = output;
    }

    /// <summary>A progress notice goes out as one protocol line.</summary>
    /// <param name="progress">The step and its state.</param>
    public void Progress(SetupProgress progress) => Send(SetupProtocol.Progress(progress));

    /// <summary>One line of output goes out as the protocol's output note.</summary>
    /// <param name="text">The output part.</param>
    public void Log(string text) => Send(new SetupMessage { Type = "log", Detail = text });

    /// <summary>The question goes out, the answer comes as one line over the same connection.</summary>
    /// <param name="cancellationToken">The token that stops the wait for the answer.</param>
    /// <returns>The answer, <c>null</c> when none comes.</returns>
    public async Task<string?> RequestCodeAsync(CancellationToken cancellationToken)
    {
        // The send is not checked; a failed write throws out of this method.
        Send(new SetupMessage { Type = "code?" });
        // Lines of other types are skipped. End of input returns null, and cancellation throws.
        while (await _input.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            if (SetupProtocol.Read(line) is { Type: "code" } message)
            {
                return message.Code;
            }
        }
        return null;
    }

    /// <summary>The result goes out as the protocol's closing line.</summary>
    /// <param name="result">What the run decided.</param>
    public void Result(SetupResult result) => Send(SetupProtocol.Outcome(result));

    /// <summary>One protocol line goes out; the protocol's valid lines are single lines.</summary>
    /// <param name="message">The message to send.</param>
    private void Send(SetupMessage message)
    {
        // Write and flush happen under the same lock, so each line goes out whole and at once.
        lock (_writing)
        {
            _output.WriteLine(SetupProtocol.Write(message));
            _output.Flush();
        }
    }
}
