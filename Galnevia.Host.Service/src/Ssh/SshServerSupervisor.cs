/*
 * Keeps the bundled OpenSSH server running beside the streamer while the service runs. Each run
 * makes sure of the server's folders and host key, picks two free loopback ports, writes the
 * server's configuration (account keys on one port, keys given for one asked connection on the
 * other), starts sshd in the foreground and publishes its endpoint once it listens. A server that
 * ends is started again after a back-off; Stop ends it and takes the endpoint away.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Galnevia.Host.Runtime.Tunnels;
using Galnevia.Host.Service.Supervision;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Service.Ssh;

/// <summary>The PC's SSH server, run and watched by the service.</summary>
internal sealed class SshServerSupervisor
{
    /// <summary>How long a started server has to accept connections before it counts as failed.</summary>
    private static readonly TimeSpan ListenWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The waits before a server that ended is started again: doubling from 5 s up to 5 minutes. A run
    /// of <see cref="BackOffPolicy.StableRun"/> or more starts them over.
    /// </summary>
    private static readonly TimeSpan[] BackOffDelays =
    [
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(40),
        TimeSpan.FromSeconds(80), TimeSpan.FromSeconds(160), TimeSpan.FromMinutes(5),
    ];

    private const string HostKeyFileName = "ssh_host_ed25519_key";
    private const string ConfigFileName = "sshd_config";

    private readonly string _serverFolder;
    private readonly string _dataDirectory;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private Process? _server;
    private Task _running = Task.CompletedTask;

    public SshServerSupervisor(string streamerFolder, string dataDirectory, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrEmpty(streamerFolder);
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        _serverFolder = Path.GetDirectoryName(SshServerLayout.ServerExecutable(streamerFolder))!;
        _dataDirectory = dataDirectory;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Whether the server program is shipped beside the streamer.</summary>
    public static bool IsAvailable(string streamerFolder) => File.Exists(SshServerLayout.ServerExecutable(streamerFolder));

    /// <summary>Starts watching the server; it runs until <see cref="Stop"/>.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_running.IsCompleted && !_stop.IsCancellationRequested)
            {
                _running = Task.Run(() => WatchAsync(_stop.Token));
            }
        }
    }

    /// <summary>Ends the server and takes its endpoint away.</summary>
    public void Stop()
    {
        _stop.Cancel();
        Kill();
        try
        {
            _running.GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
        }

        ForgetEndpoint();
    }

    private async Task WatchAsync(CancellationToken token)
    {
        var backOff = new BackOffPolicy(BackOffDelays);
        while (!token.IsCancellationRequested)
        {
            var started = Stopwatch.StartNew();
            string? failure = null;
            try
            {
                await RunOnceAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                           or System.ComponentModel.Win32Exception or SocketException or TimeoutException)
            {
                failure = ex.Message;
            }
            finally
            {
                ForgetEndpoint();
            }

            var delay = backOff.Next(started.Elapsed);
            if (failure is not null)
            {
                _logger.LogWarning("SSH: the server could not be run ({Error}); started again in {Delay}", failure, delay);
            }

            try
            {
                await Task.Delay(delay, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task RunOnceAsync(CancellationToken token)
    {
        var directory = SshServerLayout.DataDirectory(_dataDirectory);
        Directory.CreateDirectory(directory);
        Directory.CreateDirectory(SshServerLayout.AuthorizedKeysDirectory(_dataDirectory));
        Directory.CreateDirectory(SshServerLayout.AskedKeysDirectory(_dataDirectory));

        var hostKey = Path.Combine(directory, HostKeyFileName);
        if (!File.Exists(hostKey) || !File.Exists(hostKey + ".pub"))
        {
            await MakeHostKeyAsync(hostKey, token).ConfigureAwait(false);
        }

        var port = FreeLoopbackPort();
        var askedPort = FreeLoopbackPort();
        var config = Path.Combine(directory, ConfigFileName);
        File.WriteAllText(config, Configuration(port, askedPort, hostKey), new UTF8Encoding(false));

        var startInfo = new ProcessStartInfo(Path.Combine(_serverFolder, "sshd.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
            WorkingDirectory = _serverFolder,
        };
        // -D keeps it in the foreground, so its process is the server; -e sends its log here.
        startInfo.ArgumentList.Add("-D");
        startInfo.ArgumentList.Add("-e");
        startInfo.ArgumentList.Add("-f");
        startInfo.ArgumentList.Add(config);

        using var server = Process.Start(startInfo) ?? throw new InvalidOperationException("sshd could not be started.");
        lock (_gate)
        {
            _server = server;
        }

        server.ErrorDataReceived += (_, line) =>
        {
            if (!string.IsNullOrWhiteSpace(line.Data))
            {
                _logger.LogDebug("SSH: {Line}", line.Data);
            }
        };
        server.BeginErrorReadLine();

        try
        {
            await WaitForListenAsync(server, port, token).ConfigureAwait(false);
            var publicKey = File.ReadAllText(hostKey + ".pub").Trim();
            new SshEndpointRecord(server.Id, port, publicKey, askedPort).Write(SshServerLayout.EndpointPath(_dataDirectory));
            _logger.LogInformation("SSH: the server runs (process {Process}, port {Port}, keys-only port {AskedPort})",
                server.Id, port, askedPort);

            await server.WaitForExitAsync(token).ConfigureAwait(false);
            _logger.LogWarning("SSH: the server ended with the code {Code}", server.ExitCode);
        }
        finally
        {
            lock (_gate)
            {
                _server = null;
            }

            if (!server.HasExited)
            {
                server.Kill(entireProcessTree: true);
            }
        }
    }

    private async Task MakeHostKeyAsync(string hostKey, CancellationToken token)
    {
        File.Delete(hostKey);
        File.Delete(hostKey + ".pub");
        var startInfo = new ProcessStartInfo(Path.Combine(_serverFolder, "ssh-keygen.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in new[] { "-q", "-t", "ed25519", "-N", string.Empty, "-f", hostKey })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var keygen = Process.Start(startInfo) ?? throw new InvalidOperationException("ssh-keygen could not be started.");
        await keygen.WaitForExitAsync(token).ConfigureAwait(false);
        if (keygen.ExitCode != 0 || !File.Exists(hostKey + ".pub"))
        {
            throw new InvalidOperationException($"ssh-keygen ended with the code {keygen.ExitCode} and made no host key.");
        }

        _logger.LogInformation("SSH: a host key was made");
    }

    /// <summary>The server's configuration: loopback only, keys only, the asked keys on their own port.</summary>
    internal string Configuration(int port, int askedPort, string hostKey)
    {
        static string Path(string path) => "\"" + path.Replace('\\', '/') + "\"";

        return string.Join("\n",
            $"Port {port}",
            $"Port {askedPort}",
            "ListenAddress 127.0.0.1",
            $"HostKey {Path(hostKey)}",
            "PubkeyAuthentication yes",
            "PasswordAuthentication no",
            "KbdInteractiveAuthentication no",
            "PermitEmptyPasswords no",
            $"AuthorizedKeysFile {Path(SshServerLayout.AuthorizedKeysDirectory(_dataDirectory))}/%u",
            "Subsystem sftp sftp-server.exe",
            $"Match LocalPort {askedPort}",
            $"    AuthorizedKeysFile {Path(SshServerLayout.AskedKeysDirectory(_dataDirectory))}/%u",
            string.Empty);
    }

    private static async Task WaitForListenAsync(Process server, int port, CancellationToken token)
    {
        var waited = Stopwatch.StartNew();
        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (server.HasExited)
            {
                throw new InvalidOperationException($"sshd ended with the code {server.ExitCode} before it listened.");
            }

            using var probe = new TcpClient();
            try
            {
                await probe.ConnectAsync(IPAddress.Loopback, port, token).ConfigureAwait(false);
                return;
            }
            catch (SocketException) when (waited.Elapsed < ListenWait)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(200), token).ConfigureAwait(false);
            }
            catch (SocketException)
            {
                throw new TimeoutException($"sshd did not listen on port {port} within {ListenWait.TotalSeconds:0} s.");
            }
        }
    }

    private static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    private void Kill()
    {
        lock (_gate)
        {
            try
            {
                if (_server is { HasExited: false } server)
                {
                    server.Kill(entireProcessTree: true);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // Gone already.
            }
        }
    }

    private void ForgetEndpoint()
    {
        try
        {
            File.Delete(SshServerLayout.EndpointPath(_dataDirectory));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("SSH: the endpoint file could not be removed ({Error})", ex.Message);
        }
    }
}
