/*
 * Gives the setup two ways to report and to ask. ConsoleOutside writes to a console and takes the
 * code from the command. PipeOutside talks line by line with the window that raised the elevated
 * worker over a named pipe. Both send SetupProtocol lines for progress, log and result, except
 * that the console writes sentences when --json is off. On the pipe, the start question and the
 * code request read lines until a matching message arrives. A lost window makes sends return
 * false, the start question answer no and the code request return nothing, and the work itself
 * carries on.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Galnevia.Host.Service.Setup;

/// <summary>
/// What the setup works on with a console: the steps as sentences or as JSON lines, the code from
/// the <c>--code</c> argument, the standard input or the environment variable, and without a
/// source of a code no question - the run goes on without one.
/// </summary>
internal sealed class ConsoleOutside : ISetupOutside, IDisposable
{
    private readonly TextWriter _output;

    private readonly TextReader _input;

    private readonly SetupCommand _command;

    private readonly Func<string, string?> _getEnvironmentVariable;

    /// <summary>
    /// Set by the first code request; every later request then returns null.
    /// </summary>
    private bool _codeTaken;

    public ConsoleOutside(TextWriter output, TextReader input, SetupCommand command, Func<string, string?> getEnvironmentVariable)
    {
        _output = output;
        _input = input;
        _command = command;
        _getEnvironmentVariable = getEnvironmentVariable;
    }

    /// <inheritdoc />
    public void Progress(SetupProgress progress)
    {
        // JSON mode writes every state, Running included. Text mode drops Running and prints one
        // line per finished step. Example: step "driver" done with detail "signed" gives "driver:
        // done (signed)".
        if (_command.Json)
        {
            _output.WriteLine(SetupProtocol.Write(SetupProtocol.Progress(progress)));
        }
        else if (progress.State != SetupStepState.Running)
        {
            _output.WriteLine(progress.Detail is null
                ? $"{progress.Step}: {Word(progress.State)}"
                : $"{progress.Step}: {Word(progress.State)} ({progress.Detail})");
        }
        // Flushing on every call sends each line out at once, even when the output is redirected
        // and buffered.
        _output.Flush();
    }

    /// <inheritdoc />
    public void Log(string text)
    {
        if (_command.Json)
        {
            _output.WriteLine(SetupProtocol.Write(
                new SetupMessage { Type = "log", Detail = text }));
        }
        else
        {
            // In text mode log lines are indented by two spaces under the step lines.
            _output.WriteLine($"  {text}");
        }
        _output.Flush();
    }

    /// <inheritdoc />
    public Task<bool> ConfirmStartAsync(CancellationToken cancellationToken) =>
        // The question was answered on the way here: yes is to fetch administrator rights.
        Task.FromResult(true);

    /// <inheritdoc />
    public Task<string?> RequestCodeAsync(CancellationToken cancellationToken)
    {
        // One chance only: a second question gets no code.
        if (_codeTaken)
        {
            return Task.FromResult<string?>(null);
        }
        _codeTaken = true;
        // StandardInput reads one line, which is null at end of input. Environment reads
        // GALNEVIA_ENROLL_CODE through the given function rather than straight from the process
        // environment.
        string? code = _command.CodeSource switch
        {
            SetupCodeSource.Argument => _command.Code,
            SetupCodeSource.StandardInput => _input.ReadLine(),
            SetupCodeSource.Environment => _getEnvironmentVariable("GALNEVIA_ENROLL_CODE"),
            // No source of a code: the run goes on without one and the link waits.
            _ => null
        };
        return Task.FromResult(code);
    }

    /// <inheritdoc />
    public void Result(SetupResult result)
    {
        if (_command.Json)
        {
            _output.WriteLine(SetupProtocol.Write(SetupProtocol.Outcome(result)));
        }
        else
        {
            // Only Completed has a removal sentence. RebootRequired and EnrollmentPending prefer
            // the result's detail over their fixed text. Any other exit prints "Failed: " with the
            // detail, which may be empty. Example: Completed with DeviceId 42 gives "This PC is
            // prepared for remote access (device 42)."
            var line = result.Exit switch
            {
                SetupExit.Completed when _command.Remove => "Galnevia was removed from this PC.",
                SetupExit.Completed =>
                    "This PC is prepared for remote access" +
                    (result.DeviceId is null ? string.Empty : $" (device {result.DeviceId})") + ".",
                SetupExit.RebootRequired => result.Detail ?? "Restart Windows to finish.",
                SetupExit.EnrollmentPending => result.Detail ?? "Prepared, but not linked to an account yet.",
                _ => $"Failed: {result.Detail}"
            };
            _output.WriteLine(line);
            // A replaced device id adds a second line in text mode.
            if (result.ReplacedDeviceId is not null)
            {
                _output.WriteLine(
                    $"The earlier device {result.ReplacedDeviceId} is still on the account; remove it there.");
            }
        }
        _output.Flush();
    }

    /// <summary>
    /// The writer and reader came from outside and are left open here.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Running and any state not named here both map to "running", though Progress never prints
    /// Running in text mode.
    /// </summary>
    private static string Word(SetupStepState state) => state switch
    {
        SetupStepState.Done => "done",
        SetupStepState.Skipped => "nothing to do",
        SetupStepState.Failed => "FAILED",
        _ => "running"
    };
}

/// <summary>
/// What the elevated worker works on: the named pipe of the window that started the setup. There
/// the steps and their states arrive and the question whether to continue goes out and comes back.
/// </summary>
internal sealed class PipeOutside : ISetupOutside, IDisposable
{
    /// <summary>How long the start question may go without an answer; the pipe is local and the window is close by.</summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Owned by this object and closed in Dispose, after the reader and writer that wrap it.
    /// </summary>
    private readonly NamedPipeClientStream _pipe;

    private readonly StreamReader _reader;

    private readonly StreamWriter _writer;

    /// <summary>
    /// Serialises writes so that lines from concurrent calls do not interleave on the pipe.
    /// </summary>
    private readonly object _writing = new();

    private PipeOutside(NamedPipeClientStream pipe)
    {
        _pipe = pipe;
        // UTF-8 without a byte-order mark, so the first line carries no BOM bytes in front of its
        // JSON.
        var encoding = new UTF8Encoding(false);
        // leaveOpen stops the reader and writer from closing the pipe themselves. AutoFlush sends
        // each line as soon as it is written, and NewLine "\n" gives the same line end on every
        // platform.
        _reader = new StreamReader(pipe, encoding, false, 1024, leaveOpen: true);
        _writer = new StreamWriter(pipe, encoding, 1024, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
    }

    /// <summary>
    /// Connects to the window the process was raised from.
    /// </summary>
    /// <param name="pipeName">The name of the pipe of the window.</param>
    /// <returns>The connected channel.</returns>
    public static PipeOutside Connect(string pipeName)
    {
        // The pipe is on the local machine only ("."). The Identification level lets the window's
        // end learn who connected without acting as that user.
        var pipe = new NamedPipeClientStream(
            ".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
            System.Security.Principal.TokenImpersonationLevel.Identification);
        try
        {
            // Waits up to 15000 ms for the window's pipe to accept the connection.
            pipe.Connect((int)ConnectTimeout.TotalMilliseconds);
            return new PipeOutside(pipe);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // The unconnected pipe is disposed first. The failure then goes up as one IOException
            // that keeps the cause inside.
            pipe.Dispose();
            throw new IOException($"The window that started the setup could not be reached: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public void Progress(SetupProgress progress) => Send(SetupProtocol.Progress(progress));

    /// <inheritdoc />
    public void Log(string text) => Send(new SetupMessage { Type = "log", Detail = text });

    /// <inheritdoc />
    public async Task<bool> ConfirmStartAsync(CancellationToken cancellationToken)
    {
        // If the question cannot be sent, the window is gone and the answer is no.
        if (!Send(new SetupMessage { Type = "start?" }))
        {
            return false;
        }
        try
        {
            while (await _reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
            {
                // Lines that are neither start nor stop are skipped, including ones the protocol
                // cannot read. End of stream or a broken pipe means no. Cancellation is not caught
                // and reaches the caller.
                switch (SetupProtocol.Read(line)?.Type)
                {
                    case "start":
                        return true;
                    case "stop":
                        return false;
                    default:
                        continue;
                }
            }
        }
        catch (IOException)
        {
        }
        return false;
    }

    /// <inheritdoc />
    public async Task<string?> RequestCodeAsync(CancellationToken cancellationToken)
    {
        // A failed send means no code. Otherwise lines are read until one of type code arrives,
        // and its Code may itself be null.
        if (!Send(new SetupMessage { Type = "code?" }))
        {
            return null;
        }
        try
        {
            while (await _reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
            {
                if (SetupProtocol.Read(line) is { Type: "code" } message)
                {
                    return message.Code;
                }
            }
        }
        catch (IOException)
        {
        }
        return null;
    }

    /// <inheritdoc />
    public void Result(SetupResult result) => Send(SetupProtocol.Outcome(result));

    public void Dispose()
    {
        try
        {
            _writer.Dispose();
        }
        catch (IOException)
        {
            // The window already closed its end; the last flush has nowhere to go.
        }
        _reader.Dispose();
        _pipe.Dispose();
    }

    private bool Send(SetupMessage message)
    {
        // The lock covers the whole write, so the automatic flush also happens inside it.
        lock (_writing)
        {
            try
            {
                _writer.WriteLine(SetupProtocol.Write(message));
                return true;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // The window went away; the work runs on and the result cannot be reported.
                return false;
            }
        }
    }
}
