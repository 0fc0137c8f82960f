/*
 * Pairs the account of Windows that runs this window with the Galnevia account signed in here, on
 * this PC's own service: the service says hello with its device and a nonce over the pipe of pairs,
 * the server gives a proof for the nonce and the hash of the SID, and the service records the pair.
 * A PC is paired only when its device is one of the account's list; a pair is made again after a
 * day, and one that was refused after a while. The first pair of an account of Windows is told
 * once, ever, through the told record. The sign-out unpairs. The log names the device and what
 * happened, never the SID or the name of the account of Windows.
 */
using System.Security.Cryptography;
using System.Text;
using Galnevia.Client.Core;
using Galnevia.Crypto.Tickets;
using Galnevia.Protocol.Pairs;
using Galnevia.Protocol.Rest;
using Microsoft.Extensions.Logging;

namespace Galnevia.Client.ThisPc;

/// <summary>The pair of this PC's account of Windows with the signed-in account, for as long as the sign-in lasts.</summary>
internal sealed class WindowsPairing : IDisposable
{
    private readonly WindowsPairingParts _parts;
    private readonly Uri _server;
    private readonly IAccessTokenProvider _tokens;
    private readonly string? _userName;
    private readonly IToldPairs _told;
    private readonly PairProofRequests _proofs;
    private readonly ILogger _log;
    private readonly Action<string> _firstPair;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();

    /// <summary>The account's device this PC is, once a list has named it.</summary>
    private string? _deviceId;
    /// <summary>When the last exchange with the service was made, and whether it paired.</summary>
    private DateTimeOffset? _triedAt;
    private bool _paired;
    private bool _disposed;

    public WindowsPairing(
        WindowsPairingParts parts,
        Uri server,
        IAccessTokenProvider tokens,
        string? userName,
        IToldPairs told,
        HttpMessageHandler? handler,
        ILogger logger,
        Action<string> firstPair)
    {
        ArgumentNullException.ThrowIfNull(parts);
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(told);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(firstPair);
        _parts = parts;
        _server = server;
        _tokens = tokens;
        _userName = userName;
        _told = told;
        _proofs = new PairProofRequests(handler);
        _log = logger;
        _firstPair = firstPair;
    }

    /// <summary>The pairing at work, or the last one; a completed task when there was none.</summary>
    public Task Running { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Looks at what is known of this PC: its device id and the account's list. A PC of the account
    /// is paired when it has not been, or when its pair is due again.
    /// </summary>
    public void Consider(string? deviceId, IReadOnlyList<DeviceInfo>? devices)
    {
        lock (_gate)
        {
            if (_disposed || string.IsNullOrEmpty(deviceId) || devices is null
                || !devices.Any(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // Another device of the account since the last look: its pair is a new one.
            if (!string.Equals(_deviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            {
                _deviceId = deviceId;
                _triedAt = null;
                _paired = false;
            }

            if (!Running.IsCompleted || !Due())
            {
                return;
            }

            _triedAt = _parts.Clock.GetUtcNow();
            string device = deviceId;
            Running = Task.Run(() => PairAsync(device, _stop.Token));
        }
    }

    /// <summary>Takes the pairs of this account of Windows off the service, once the pairing at work has ended.</summary>
    public async Task SignOutAsync()
    {
        string? device;
        Task running;
        lock (_gate)
        {
            device = _deviceId;
            running = Running;
        }

        try
        {
            await running.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        // A PC that never was the account's has nothing to unpair.
        if (device is null || _stop.IsCancellationRequested)
        {
            return;
        }

        try
        {
            var result = await _parts.Pipe.ExchangeAsync(
                (hello, _) => Task.FromResult<string?>(
                    string.Equals(hello.DeviceId, device, StringComparison.OrdinalIgnoreCase) ? PairPipeMessages.UnpairLine : null),
                _stop.Token).ConfigureAwait(false);
            _log.LogInformation("The pairs at {DeviceId} were taken away at the sign-out: {Outcome}", device, Outcome(result));
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        _stop.Cancel();
    }

    /// <summary>Whether a pair is owed: never tried, due again after a day, or a refused one after its wait.</summary>
    private bool Due()
    {
        if (_triedAt is not { } tried)
        {
            return true;
        }

        var since = _parts.Clock.GetUtcNow() - tried;
        return since >= (_paired ? _parts.Every : _parts.RetryAfter);
    }

    private async Task PairAsync(string deviceId, CancellationToken cancellationToken)
    {
        if (_parts.Account() is not { } account)
        {
            _log.LogInformation("No pair at {DeviceId}: this process has no account of Windows a pair can be for", deviceId);
            return;
        }

        PairProofFailure? refusal = null;
        PairPipeResult result;
        try
        {
            result = await _parts.Pipe.ExchangeAsync(async (hello, token) =>
            {
                // Only the service of the device the account has is given a proof.
                if (!string.Equals(hello.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                var answer = await _proofs.AskAsync(_server, _tokens, hello.DeviceId, hello.Nonce,
                    PairProof.SidHashOf(account.Sid, hello.Nonce), token).ConfigureAwait(false);
                refusal = answer.Failure;
                return answer.Proof is { } proof ? PairPipeMessages.PairLine(proof) : null;
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        bool paired = result.Paired;
        lock (_gate)
        {
            if (string.Equals(_deviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            {
                _paired = paired;
            }
        }

        if (!paired)
        {
            _log.LogInformation("No pair at {DeviceId}: {Outcome}", deviceId,
                result.Step == PairPipeStep.NothingSent && refusal is { } failure and not PairProofFailure.None
                    ? "the server gave no proof (" + failure + ")"
                    : Outcome(result));
            return;
        }

        _log.LogInformation("This account of Windows was paired at {DeviceId} ({Status})", deviceId, result.Status);
        string key = ToldKey(deviceId, account.Sid);
        if (!_told.WasTold(key))
        {
            _told.Remember(key);
            _firstPair(account.Name);
        }
    }

    /// <summary>
    /// The key a pair is told under: a hash of the server, the account, the device and the SID, so
    /// the record of what was told holds none of them.
    /// </summary>
    private string ToldKey(string deviceId, string sid)
    {
        string joined = string.Join('\n', _server.GetLeftPart(UriPartial.Authority).ToLowerInvariant(),
            _userName ?? string.Empty, deviceId.ToLowerInvariant(), sid);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(joined)));
    }

    /// <summary>An exchange in words for the log: how far it got, and what the service said.</summary>
    private static string Outcome(PairPipeResult result) => result.Step switch
    {
        PairPipeStep.Answered => result.Why is null ? result.Status ?? "answered" : result.Status + " (" + result.Why + ")",
        PairPipeStep.NoService => "the service's pipe is not there",
        PairPipeStep.NotTheService => "the pipe is not the service's",
        PairPipeStep.NoHello => "the service said no hello",
        PairPipeStep.NothingSent => "nothing was sent",
        _ => "the service gave no result",
    };
}
