/*
 * Runs the setup from a process without administrator rights: the same executable is started
 * elevated (Windows asks the user) as the setup worker, with the name of a pipe that only this
 * user can open. Over the pipe the worker reports its steps, asks whether to go on and asks for the
 * code of the link, and the observer answers; the worker's result ends the run.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Galnevia.Host.Service.Cli;

namespace Galnevia.Host.Service.Setup;

/// <summary>Raises this executable as the setup worker and talks with it over a private pipe.</summary>
public sealed class ElevatedSetupLauncher : ISetupLauncher
{
    /// <summary>ERROR_CANCELLED: the user said no to the elevation.</summary>
    private const int ErrorCancelled = 1223;

    /// <summary>How long the raised worker has to connect once it started.</summary>
    private static readonly TimeSpan ConnectWait = TimeSpan.FromSeconds(60);

    private readonly string _executable;

    /// <summary>The launcher of this process's own executable.</summary>
    public ElevatedSetupLauncher()
        : this(Environment.ProcessPath ?? throw new InvalidOperationException("The path of this executable is not known."))
    {
    }

    internal ElevatedSetupLauncher(string executable)
    {
        ArgumentException.ThrowIfNullOrEmpty(executable);
        _executable = executable;
    }

    /// <inheritdoc />
    public Task<SetupResult?> RunAsync(SetupLaunchRequest request, ISetupObserver observer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RunAsync(new SetupCommand(Worker: true, Remove: request.Remove, Server: request.ServerUrl,
            DeviceName: request.DeviceName, CodeSource: SetupCodeSource.Window, Code: null, EnrollAgain: request.EnrollAgain,
            DataDirectory: CommandLine.DefaultDataDirectory, Json: true, PipeName: null, Relaunched: false), observer, cancellationToken);
    }

    /// <summary>Runs the worker for the command; null where it ended without a result.</summary>
    internal async Task<SetupResult?> RunAsync(SetupCommand command, ISetupObserver observer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(observer);
        var pipeName = "Galnevia.Setup." + Guid.NewGuid().ToString("N");
        await using var pipe = CreatePipe(pipeName);

        var start = new ProcessStartInfo(_executable)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(_executable) ?? Environment.CurrentDirectory,
        };
        foreach (var word in SetupArguments.ForWorker(command))
        {
            start.ArgumentList.Add(word);
        }

        start.ArgumentList.Add("--pipe");
        start.ArgumentList.Add(pipeName);

        Process? worker;
        try
        {
            worker = Process.Start(start);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return new SetupResult(SetupExit.Declined, "The rights of an administrator were not given.");
        }

        using (worker)
        {
            using var connectLimit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            connectLimit.CancelAfter(ConnectWait);
            try
            {
                await pipe.WaitForConnectionAsync(connectLimit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return new SetupResult(SetupExit.Failed, "The setup did not start.");
            }

            var encoding = new UTF8Encoding(false);
            using var reader = new StreamReader(pipe, encoding, false, 1024, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, encoding, 1024, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
            while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
            {
                if (SetupProtocol.Read(line) is not { } message)
                {
                    continue;
                }

                switch (message.Type)
                {
                    case SetupProtocol.Step:
                        if (SetupProtocol.ToProgress(message) is { } progress)
                        {
                            observer.OnProgress(progress);
                        }

                        break;
                    case SetupProtocol.StartRequest:
                        var go = await observer.ConfirmStartAsync(cancellationToken).ConfigureAwait(false);
                        await writer.WriteLineAsync(SetupProtocol.Write(new SetupMessage { Type = go ? SetupProtocol.Start : SetupProtocol.Stop })).ConfigureAwait(false);
                        break;
                    case SetupProtocol.CodeRequest:
                        var code = await observer.IssueEnrollmentCodeAsync(cancellationToken).ConfigureAwait(false);
                        await writer.WriteLineAsync(SetupProtocol.Write(new SetupMessage { Type = SetupProtocol.Code, Code = code })).ConfigureAwait(false);
                        break;
                    case SetupProtocol.Result:
                        return SetupProtocol.ToResult(message);
                }
            }

            // The worker went without a result.
            return null;
        }
    }

    /// <summary>The pipe, open to this user alone: the elevated worker runs as the same user.</summary>
    private static NamedPipeServerStream CreatePipe(string name)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        using var identity = WindowsIdentity.GetCurrent();
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(identity.User!, PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }
}
