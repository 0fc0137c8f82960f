/*
 * Simulates the device end of a pairing exchange for self-checks. Each ExchangeAsync counts a
 * connection, hands a fresh 32-byte nonce to the caller's line builder, and logs the returned line
 * with that nonce and a timestamp. One lock guards the log, the connection count and the paired
 * flag, which decides whether a pair answer is recorded or renewed. Lines, Pairs and Unpairs read
 * snapshots of the log. ProofOf and ProofFor let a check compare a sent proof with one computed
 * from the logged nonce.
 */
using Galnevia.Client.ThisPc;
using Galnevia.Crypto.Tickets;
using Galnevia.Protocol.Pairs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// Stands in for a paired peer's pipe: it sends a hello with a fresh nonce, keeps every line
/// the Host sends back, answers a pair with recorded (first time) or renewed (after that), and
/// an unpair with removed. While not available it reports that no device answered.
/// </summary>
internal sealed class StandInPairPipe : IPairPipe
{
    /// <summary>
    /// Guards _lines, Connections and _paired, since exchanges may run concurrently.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<(string Line, byte[] Nonce, DateTimeOffset At)> _lines = new();
    private bool _paired;

    public StandInPairPipe(string deviceId)
    {
        DeviceId = deviceId;
        Available = true;
        Clock = TimeProvider.System;
    }

    /// <summary>What kind of device this stands in for (the hello's t).</summary>
    public string DeviceId { get; set; }

    /// <summary>False: the device reports failure, as an unplugged rig might.</summary>
    public bool Available { get; set; }

    public TimeProvider Clock { get; set; }

    /// <summary>Every exchange, including the ones that found no device.</summary>
    public int Connections { get; private set; }

    /// <summary>Every line the Host sent, newest last.</summary>
    public (string Line, byte[] Nonce, DateTimeOffset At)[] Lines
    {
        // Returns a copy, so callers can enumerate it while exchanges keep adding lines.
        get { lock (_gate) return _lines.ToArray(); }
    }

    /// <summary>Those that introduced.</summary>
    public (string Line, byte[] Nonce, DateTimeOffset At)[] Pairs =>
        Lines.Where(line => line.Line.Contains("\"pair\"", StringComparison.Ordinal)).ToArray();

    /// <summary>
    /// Only an exact match counts, so extra whitespace or fields would not be counted.
    /// </summary>
    public int Unpairs => Lines.Count(line => line.Line == "{\"t\":\"unpair\"}");

    /// <summary>
    /// The proof in a line the Host sent a device.
    /// </summary>
    public static string ProofOf(string line)
    {
        using var document = JsonDocument.Parse(line);
        return document.RootElement.GetProperty("proof").GetString()!;
    }

    /// <summary>The expected proof: SHA-256 over the nonce followed by the sid hash for that nonce.</summary>
    public static string ProofFor(byte[] nonce, string sid)
    {
        var sidHash = PairProof.SidHashOf(sid, nonce);
        // Lays out the nonce first and the sid hash after it, so with a 32-byte nonce the hash
        // starts at offset 32.
        var joined = new byte[nonce.Length + sidHash.Length];
        nonce.CopyTo(joined, 0);
        sidHash.CopyTo(joined, nonce.Length);
        return Convert.ToBase64String(SHA256.HashData(joined));
    }

    public async Task<PairPipeResult> ExchangeAsync(Func<PairHello, CancellationToken, Task<string?>> lineFor, CancellationToken cancellationToken)
    {
        // Counted before the availability check, so refused exchanges still count.
        lock (_gate) Connections++;
        if (!Available) return new PairPipeResult(PairPipeStep.NoService, null, null, null);

        var nonce = RandomNumberGenerator.GetBytes(32);

        var line = await lineFor(new PairHello(DeviceId, nonce), cancellationToken).ConfigureAwait(false);
        // A null line is neither logged nor answered, and the paired state stays as it was.
        if (line == null) return new PairPipeResult(PairPipeStep.NothingSent, null, null, null);

        lock (_gate)
        {
            _lines.Add((line, nonce, Clock.GetUtcNow()));
            // Any other line, even one without "pair", is treated as a pair request.
            if (line == "{\"t\":\"unpair\"}")
            {
                _paired = false;
                return new PairPipeResult(PairPipeStep.Answered, "removed", null, null);
            }

            // Pair, pair, unpair, pair yields recorded, renewed, removed, recorded.
            var state = _paired ? "renewed" : "recorded";
            _paired = true;
            return new PairPipeResult(PairPipeStep.Answered, state, null, null);
        }
    }
}
