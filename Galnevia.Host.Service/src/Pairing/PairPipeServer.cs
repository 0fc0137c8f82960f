/*
 * Runs a local named pipe on which a logged-on Windows user pairs their own Windows account with a
 * remote account, or removes those pairs. RunAsync keeps ListenAsync alive and retries it after a
 * delay. ListenAsync keeps one instance waiting for a client and hands each connected client to
 * ServeAsync on its own task. ExchangeAsync sends the device id and a fresh nonce, reads one
 * request line, takes the caller's SID from the pipe handle, and answers with one result line. A
 * semaphore, a tracked set of streams and an instance count are shared between listening, serving,
 * Close and Dispose, all guarded by one lock.
 */
using System.Buffers;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

using Galnevia.Crypto.Tickets;
using Galnevia.Host.Core;
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Pairs;
using Galnevia.Host.Runtime.Pipes;
using Galnevia.Protocol.Pairs;

using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;


namespace Galnevia.Host.Service.Pairing;

/// <summary>
/// Where the pairs of the PC are made: a pipe of Windows to which an account of Windows sends the pair of its
/// account with it.
/// <para>
/// This is the service's own pipe, protected by its ACL, with two things checked before it is believed: the account
/// of Windows of the client, which comes from the pipe itself, and the pair, which is checked against the public keys
/// of the accounts.
/// </para>
/// </summary>
internal sealed partial class PairPipeServer : IDisposable
{
    const uint PipeAccessDuplex = 0x00000003;
    const uint FileFlagFirstPipeInstance = 0x00080000;
    const uint FileFlagOverlapped = 0x40000000;
    const uint PipeTypeByteReadmodeByteWait = 0;
    /// <summary>
    /// Ors into the pipe mode, so Windows refuses clients that connect from another machine.
    /// </summary>
    const uint PipeRejectRemoteClients = 0x00000008;

    const int ErrorAccessDenied = 0x5;
    const int ErrorPipeBusy = 0xE7;
    const int HResultNoData = unchecked((int)0x800700E8); // ERROR_NO_DATA: the client went before it was served

    /// <summary>
    /// The DACL of the pipe of pairs: all access for the SYSTEM, reading and writing for interactive users, and
    /// nothing for network logons.
    /// </summary>
    public const string ProductDacl = "D:P(A;;GA;;;SY)(A;;0x120083;;;IU)(D;;GA;;;NU)";

    /// <summary>Who owns the instances is the SYSTEM, because that is who makes them.</summary>
    public const string ProductSddl = "O:SY" + ProductDacl;

    /// <summary>How often at most a line about clients that went before they were served is logged.</summary>
    internal static readonly TimeSpan GoneLinesEvery = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Data directory of the host; each connection reads its config from here and opens its record
    /// of pairs here.
    /// </summary>
    readonly string _directory;
    readonly PairPipeServerOptions _options;
    readonly ILogger _logger;
    readonly TimeProvider _time;
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// One slot per live stream, waiting or being served. ListenAsync takes a slot before it makes
    /// an instance and Close gives it back, so at most MaxInstances streams exist at once.
    /// </summary>
    readonly SemaphoreSlim _slots;
    /// <summary>
    /// Guards _connections, _instances, _started and _disposed.
    /// </summary>
    readonly object _gate = new();
    readonly HashSet<NamedPipeServerStream> _connections = [];

    /// <summary>
    /// Timestamp of the last information line about gone clients; -1 means none has been logged
    /// yet.
    /// </summary>
    long _goneSaidAt = -1;
    /// <summary>
    /// Count of streams in _connections; zero means the next instance is made as the first one.
    /// </summary>
    int _instances;
    bool _started;
    bool _disposed;
    /// <summary>
    /// Clients that left before being served since the last one that connected; logged by NoteGone.
    /// </summary>
    int _goneInARow;

    public PairPipeServer(string dataDirectory, PairPipeServerOptions options, ILogger logger, TimeProvider time)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(time);
        // A limit of zero would leave the semaphore with no slot, so ListenAsync would wait
        // forever.
        ArgumentOutOfRangeException.ThrowIfLessThan(options.MaxInstances, 1);

        _directory = dataDirectory;
        _options = options;
        _logger = logger;
        _time = time;
        _slots = new SemaphoreSlim(options.MaxInstances);
    }

    internal PairPipeServerOptions Options => _options;

    /// <summary>The listening loop; it ends when the server is disposed.</summary>
    public Task Running { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Starts the loop once; later calls, and any call after Dispose, do nothing.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_started || _disposed)
            {
                return;
            }

            _started = true;
            Running = Task.Run(RunAsync);
        }
    }

    public void Dispose()
    {
        NamedPipeServerStream[] connections;

        // The streams are copied under the lock, then cancelled and disposed outside it, because
        // Close takes the same lock.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            connections = [.. _connections];
        }

        _stop.Cancel();

        foreach (NamedPipeServerStream connection in connections)
        {
            connection.Dispose(); // releases any client still being served at once
        }

        try
        {
            // The wait is capped at five seconds, so shutdown returns even if the loop has not
            // ended by then.
            Running.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
    }

    async Task RunAsync()
    {
        CancellationToken token = _stop.Token;

        try
        {
            // Each failure of ListenAsync is logged, followed by a wait of RetryAfter and a fresh
            // try; only cancellation of _stop ends the loop.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await ListenAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (PipeUnavailableException unavailable) when (unavailable.Taken)
                {
                    _logger.LogWarning("The pipe of pairs {Pipe} is taken: another program made it first (error {Error}); it is made again in {Delay}", _options.PipeName, unavailable.Error, _options.RetryAfter);
                }
                catch (PipeUnavailableException unavailable)
                {
                    _logger.LogWarning("The pipe of pairs {Pipe} has no further instance (error {Error}); it is made again in {Delay}", _options.PipeName, unavailable.Error, _options.RetryAfter);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("The pipe of pairs failed ({Error}); it is made again in {Delay}", ex.GetType().Name, _options.RetryAfter);
                }

                // A cancellation during this delay goes to the outer catch, which ends the loop
                // quietly.
                await Task.Delay(_options.RetryAfter, _time, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError("The pipe of pairs stopped on a failure ({Error})", ex.GetType().Name);
        }
    }

    /// <summary>Made at most the instances that are asked for, and kept one waiting, until the server is disposed.</summary>
    async Task ListenAsync(CancellationToken token)
    {
        // Null means no instance is waiting, so a new one must be made before the next wait.
        NamedPipeServerStream? listening = null;

        for (; ; )
        {
            if (listening is null)
            {
                // Blocks while every slot is held; for example, with MaxInstances 4 and four
                // clients being served, it waits until one of them is closed.
                await _slots.WaitAsync(token).ConfigureAwait(false);

                int error;
                bool first, taken;

                lock (_gate)
                {
                    error = 0;
                    // The first-instance flag is asked for only when none of our instances exist,
                    // so creation fails if another program already holds the name.
                    first = _instances == 0;

                    if (!_disposed)
                    {
                        listening = CreateInstance(first, out error);
                    }

                    if (listening is not null)
                    {
                        _instances++;
                        _connections.Add(listening);
                    }
                }

                if (listening is null)
                {
                    // The slot taken above is given back, because no stream now holds it.
                    _slots.Release(); // not taken after all
                    token.ThrowIfCancellationRequested();

                    // Only a failed first instance with access denied or pipe busy counts as the
                    // name being held by someone else. Every other case is reported as no further
                    // instance.
                    taken = first && error is ErrorAccessDenied or ErrorPipeBusy;

                    throw new PipeUnavailableException(taken, error);
                }
            }

            try
            {
                if (_options.BeforeWait is { } beforeWait)
                {
                    await beforeWait().ConfigureAwait(false);
                }

                await listening.WaitForConnectionAsync(token).ConfigureAwait(false);
            }
            catch (IOException ex) when (ex.HResult == HResultNoData && !token.IsCancellationRequested)
            {
                // a client went away before it was served: its instance is made again
                listening = Replace(listening);
                // Counted after the new instance is in place, so logging does not delay the next
                // client.
                NoteGone();

                if (_options.AfterGone is { } afterGone)
                {
                    await afterGone().ConfigureAwait(false);
                }

                continue;
            }
            catch
            {
                // The instance is closed on any other failure or cancellation, which frees its
                // slot before the error goes up to RunAsync.
                Close(listening);

                throw;
            }

            // from here on the loop makes another instance for the next client and does not wait for this one
            Volatile.Write(ref _goneInARow, 0);

            // Copied into a local because listening is cleared below, and the task must keep this
            // stream.
            NamedPipeServerStream connected = listening;

            // Not awaited: ServeAsync catches every exception and closes the stream itself.
            _ = Task.Run(() => ServeAsync(connected));

            listening = null;
        }
    }

    /// <summary>No instance of the pipe could be made; <see cref="Taken"/> when another program holds its name.</summary>
    sealed partial class PipeUnavailableException : IOException
    {
        /// <summary>
        /// True only when the first instance was refused with access denied or pipe busy.
        /// </summary>
        public bool Taken { get; }
        /// <summary>
        /// Win32 error from the failed CreateNamedPipe call.
        /// </summary>
        public int Error { get; }
    }

    /// <summary>The pipe is free for the next client, or <see langword="null"/> once the server is disposed.</summary>
    NamedPipeServerStream? Replace(NamedPipeServerStream gone)
    {
        lock (_gate)
        {
            // The new instance takes over the slot and the count of the one that went, so neither
            // _instances nor _slots changes here.
            NamedPipeServerStream? next = _disposed ? null : CreateInstance(first: false, out _);

            if (next is not null)
            {
                _connections.Add(next);
                _connections.Remove(gone);
                gone.Dispose();

                return next;
            }
        }

        // When no new instance was made, the gone one is closed through Close, which lowers the
        // count and frees its slot.
        Close(gone);

        return null;
    }

    void NoteGone()
    {
        int inARow = Interlocked.Increment(ref _goneInARow);
        long now = _time.GetTimestamp();
        long saidAt = Volatile.Read(in _goneSaidAt);

        // An information line is written at most once per GoneLinesEvery, with debug lines in
        // between. For example, three quick departures give one information line with count 1 and
        // two debug lines; a fourth, after a minute with no connection, logs count 4.
        if (saidAt >= 0 && _time.GetElapsedTime(saidAt, now) < GoneLinesEvery)
        {
            _logger.LogDebug("A client of the pipe of pairs went before it was served");

            return;
        }

        Volatile.Write(ref _goneSaidAt, now);
        _logger.LogInformation("Clients of the pipe of pairs went before they were served: {Count} in a row", inARow);
    }

    async Task ServeAsync(NamedPipeServerStream connection)
    {
        // The limit runs on _time and is linked with _stop, so a serve ends when either its time
        // is up or the server stops.
        using var limit = new CancellationTokenSource(_options.ConnectionLimit, _time);
        using CancellationTokenSource both = CancellationTokenSource.CreateLinkedTokenSource(limit.Token, _stop.Token);

        try
        {
            await ExchangeAsync(connection, both.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (limit.IsCancellationRequested && !_stop.IsCancellationRequested)
        {
            _logger.LogInformation("A connection to the pipe of pairs was cut off after {Limit}", _options.ConnectionLimit);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
        {
            // a client that went away
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Serving a connection to the pipe of pairs failed ({Error})", ex.GetType().Name);
        }
        finally
        {
            // Always runs, so every served stream gives back its slot and lets the loop make
            // another instance.
            Close(connection);
        }
    }

    async Task ExchangeAsync(NamedPipeServerStream connection, CancellationToken token)
    {
        string deviceId;

        try
        {
            // The config is read again for each connection. A PC that is not enrolled gets no
            // hello, and the stream is closed.
            deviceId = HostConfig.Load(_directory).DeviceId;
        }
        catch (HostConfigException)
        {
            _logger.LogInformation("A connection to the pipe of pairs was closed: this PC is not enrolled");
            return;
        }

        // A new 32-byte nonce for each connection: Pair checks the proof against this one, so a
        // proof made for another connection does not hold.
        var nonce = RandomNumberGenerator.GetBytes(32);

        await connection.WriteAsync(PairPipeMessages.Bytes(PairPipeMessages.HelloLine(deviceId, nonce)), token).ConfigureAwait(false);
        await connection.FlushAsync(token).ConfigureAwait(false);

        string? line;

        try
        {
            // Reads the client's single request line after the hello has been flushed.
            line = await PairPipeMessages.ReadLineAsync(connection, token).ConfigureAwait(false);
        }
        catch (DecoderFallbackException)
        {
            // A line that fails to decode is treated like no line.
            line = null;
        }

        if (line is null)
        {
            _logger.LogInformation("A connection to the pipe of pairs ended without a line, or with a line longer than {Bytes} bytes: dropped", 4096);
            return;
        }

        PairRequest? request = PairPipeMessages.ParseRequest(line);

        if (request is null)
        {
            _logger.LogInformation("A line on the pipe of pairs that is no request was dropped");
            return;
        }

        // Windows says who the client is: from its own pipe, not from what it said.
        PipeCaller caller = _options.Caller.Identify(connection.SafePipeHandle);
        string result;

        if (caller.Sid is not { } sid)
        {
            // Relies on Refusal being set whenever Sid is not.
            result = Refuse(request, caller.Refusal!);
        }
        else
        {
            result = request.IsUnpair
                ? Unpair(deviceId, sid)
                : Pair(deviceId, sid, nonce, request.Proof!);
        }

        await connection.WriteAsync(PairPipeMessages.Bytes(result), token).ConfigureAwait(false);
        await connection.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>The account of Windows of the client could not be taken from the pipe: the request is refused.</summary>
    string Refuse(PairRequest request, string why)
    {
        _logger.LogInformation("A request on the pipe of pairs ({Request}) was refused: the account of its client is not taken ({Reason})", request.IsUnpair ? "unpair" : "pair", why);

        return PairPipeMessages.ResultLine("refused", "account");
    }

    /// <summary>
    /// Only the account of Windows of the pipe is unpaired: a client has no way of naming another account than its own,
    /// because the account is Windows's to say.
    /// </summary>
    string Unpair(string deviceId, string sid)
    {
        int removed;

        // A null from RemoveAllOf means the record could not be changed; any number, zero
        // included, is answered with removed.
        if (OpenPairs(deviceId).RemoveAllOf(sid) is { } done)
        {
            removed = done;
        }
        else
        {
            _logger.LogWarning("The pairs of an account of Windows could not be removed: the record of pairs cannot be changed");

            return PairPipeMessages.ResultLine("refused", "record");
        }

        _logger.LogInformation("The pairs of an account of Windows were removed ({Count})", removed);

        return PairPipeMessages.ResultLine("removed", null);
    }

    /// <summary>
    /// The proof is checked against the keys, this device, our own nonce and the SID of the pipe; a proof that holds
    /// is recorded with the account of Windows, anything else is refused.
    /// </summary>
    string Pair(string deviceId, string sid, byte[] nonce, string text)
    {
        byte[]? proofBytes = PairPipeMessages.CanonicalBase64(text, 171);

        // A proof that does not decode and one that does not parse are both answered with
        // signature, the same as a bad signature.
        if (proofBytes is null || !PairProof.TryParse(proofBytes, out PairProof proof))
        {
            _logger.LogInformation("A pair of an account of Windows was refused: {Why}", "signature");

            return PairPipeMessages.ResultLine("refused", "signature");
        }

        string accountKey = proof.AccountKeyText;

        // The SID hash is computed from the pipe's SID and our nonce, so the proof holds only for
        // this caller on this connection.
        PairProofVerdict verdict = proof.Check(_options.Keys, DeviceBytes(deviceId), nonce, PairProof.SidHashOf(sid, nonce));
        string? why = verdict switch
        {
            PairProofVerdict.Ok => null,
            PairProofVerdict.WrongDevice => "device",
            PairProofVerdict.WrongNonce => "nonce",
            PairProofVerdict.WrongSid => "sid differs",
            _ => "signature",
        };

        if (why is null)
        {
            // The SID from the pipe replaces whatever Sid AccountOf returned.
            WindowsAccount account = _options.AccountOf(sid) with { Sid = sid };

            switch (OpenPairs(deviceId).Record(accountKey, account))
            {
                case PairRecordOutcome.Recorded:
                    // Only the first eight characters of the account key are logged.
                    _logger.LogInformation("A pair of an account of Windows and the account {Account} was recorded", accountKey[..8]);

                    return PairPipeMessages.ResultLine("recorded", null);

                case PairRecordOutcome.Renewed:
                    _logger.LogInformation("A pair of an account of Windows and the account {Account} was renewed", accountKey[..8]);

                    return PairPipeMessages.ResultLine("renewed", null);

                // Full and any other outcome fall through to the refused line below, with limit or
                // record as the reason.
                case PairRecordOutcome.Limit:
                    why = "limit";
                    break;

                default:
                    why = "record";
                    break;
            }
        }

        _logger.LogInformation("A pair of an account of Windows and the account {Account} was refused: {Why}", accountKey[..8], why);

        return PairPipeMessages.ResultLine("refused", why);
    }

    /// <summary>Opens the record of pairs of the device, unless the options supply one.</summary>
    PairStore OpenPairs(string deviceId) => _options.OpenPairs?.Invoke(deviceId)
        ?? new PairStore(_directory, deviceId, _logger, _time, throwOnAccessDenied: false);

    static byte[] DeviceBytes(string deviceId)
    {
        try
        {
            // A hex id such as 0A1B gives the bytes 0x0A and 0x1B. A non-hex or odd-length id
            // gives an empty array, so Check gets an empty device instead of an exception.
            return Convert.FromHexString(deviceId);
        }
        catch (FormatException)
        {
            return [];
        }
    }

    void Close(NamedPipeServerStream connection)
    {
        lock (_gate)
        {
            // The count goes down only for a stream that is still tracked, so closing the same
            // stream twice does not lower it twice.
            if (_connections.Remove(connection))
            {
                _instances--;
            }

            connection.Dispose();
        }

        try
        {
            _slots.Release();
        }
        catch (ObjectDisposedException)
        {
            // shutting down; the cycle has already ended
        }
    }

    unsafe NamedPipeServerStream? CreateInstance(bool first, out int error)
    {
        // Uses the SDDL from the options, which is converted to the binary form that
        // CreateNamedPipe reads.
        var sd = new RawSecurityDescriptor(_options.Sddl);
        var raw = new byte[sd.BinaryLength];
        sd.GetBinaryForm(raw, 0);

        // The buffer is pinned so its address stays fixed while the native call reads the
        // descriptor.
        fixed (byte* descriptor = raw)
        {
            var attributes = new SecurityAttributes
            {
                Length = (uint)sizeof(SecurityAttributes),
                Descriptor = (IntPtr)descriptor,
                Inherit = 0,
            };

            uint openMode = PipeAccessDuplex | FileFlagOverlapped | (first ? FileFlagFirstPipeInstance : 0);

            // Windows caps instances of this name at MaxInstances. Both buffers are 4096 bytes,
            // and zero asks for the default timeout.
            SafePipeHandle handle = CreateNamedPipe("\\\\.\\pipe\\" + _options.PipeName, openMode, PipeTypeByteReadmodeByteWait | PipeRejectRemoteClients, (uint)_options.MaxInstances, 4096, 4096, 0, &attributes);

            if (handle.IsInvalid)
            {
                // Readable because the import sets SetLastError.
                error = Marshal.GetLastPInvokeError();
                handle.Dispose();

                return null;
            }

            error = 0;

            return new NamedPipeServerStream(PipeDirection.InOut, isAsync: true, isConnected: false, handle);
        }
    }

    /// <summary>
    /// Sequential layout matching the Win32 SECURITY_ATTRIBUTES structure: length, descriptor
    /// pointer, inherit flag.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SecurityAttributes
    {
        public uint Length;
        public IntPtr Descriptor;
        public int Inherit;
    }

    /// <summary>
    /// The native call is used so that the first-instance flag, the remote-client rejection and a
    /// security descriptor built from SDDL can be passed directly.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateNamedPipeW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    static extern unsafe SafePipeHandle CreateNamedPipe(string name, uint openMode, uint pipeMode, uint maxInstances, uint outBufferSize, uint inBufferSize, uint defaultTimeout, SecurityAttributes* securityAttributes);
}
