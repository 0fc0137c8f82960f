/*
 * Decides when one stream needs an independent keyframe and paces the requests for it. Suspect and
 * ConfirmDamage record damage evidence, and CompleteFrame reports whether a received frame proves
 * the stream clean. MayRequest and Sent gate and back off requests until VerifiedKeyframe resets
 * all state.
 */
namespace Galnevia.Client.Core;

/// <summary>Independent-keyframe recovery state for exactly one logical stream.</summary>
sealed class ReferenceRecovery(byte streamId)
{
    readonly HashSet<uint> _suspected = new();
    bool _pending;
    long _retryAtMs;
    int _retries;
    bool _confirmed;
    uint? _damageFrame;

    /// <summary>A dependent frame definitely needs repair; cleanliness is no longer provable.</summary>
    public void Suspect(uint frameId)
    {
        NoteFrame(frameId);
        // At most four suspects are kept, and one past them confirms the damage. Once damage is
        // confirmed, only CompleteFrame's keyframe path can clear the state.
        if (!_confirmed && _suspected.Count < 4)
            _suspected.Add(frameId);
        else if (!_suspected.Contains(frameId))
            _confirmed = true;
    }

    /// <summary>Damage or an undecodable independent frame proves at least one failed frame.</summary>
    public void ConfirmDamage(uint? frameId = null)
    {
        _confirmed = true;
        if (frameId is { } f) NoteFrame(f);
    }

    void NoteFrame(uint frameId)
    {
        // Keeps the newest damaged frame, using wraparound-aware order.
        if (_damageFrame is not { } d || (int)(frameId - d) > 0) _damageFrame = frameId;
    }

    public bool CompleteFrame(uint frameId, bool keyframe)
    {
        if (keyframe)
        {
            // If the damage frame is 10, keyframe 10 is refused when damage is confirmed but
            // accepted when it is only suspected; keyframe 11 is accepted either way.
            if (_damageFrame is { } d &&
                (_confirmed ? (int)(frameId - d) <= 0 : (int)(frameId - d) < 0))
                return false;
            VerifiedKeyframe(); return true;
        }
        if (_suspected.Remove(frameId) && _suspected.Count == 0 && !_confirmed)
        {
            VerifiedKeyframe(); return true;
        }
        return false;
    }

    public bool HasUnrepairedDamage => _confirmed || _pending;

    /// <summary>Arm immediate recovery after local evidence of a repaired-frame failure.</summary>
    public void Expedite(long nowMs)
    {
        if (_pending) _retryAtMs = Math.Min(_retryAtMs, nowMs);
    }

    public bool MayRequest(long nowMs, out bool forceKeyframe)
    {
        // A pending stream may request again only once its retry time arrives, and that request is
        // marked as a forced keyframe.
        forceKeyframe = _pending && nowMs >= _retryAtMs;
        return !_pending || forceKeyframe;
    }

    /// <summary>Each request exponentially backs off independently from other streams.</summary>
    public void Sent(long nowMs, bool undecodable, TimeSpan requestInterval, double roundTripMs,
        double frameIntervalMs)
    {
        var interval = Math.Max(1, requestInterval.TotalMilliseconds);
        var rtt = double.IsFinite(roundTripMs) ? Math.Max(0, roundTripMs) : 0;
        var frameInterval = double.IsFinite(frameIntervalMs) ? Math.Max(0, frameIntervalMs) : 0;
        // A fixed offset per stream: stream 3 gives 111 % 97 = 14 ms, which keeps streams' retries
        // apart.
        var jitter = streamId * 37 % 97;
        if (!_pending)
        {
            _pending = true; _retries = 0;
            var keyframeWait = Math.Max(interval, 2 * rtt + 2 * frameInterval);
            var textWait = 1000 + 4 * rtt + 2 * frameInterval;
            _retryAtMs = nowMs + (long)Math.Ceiling((undecodable ? keyframeWait : Math.Max(keyframeWait, textWait)) + jitter);
        }
        else
        {
            _retries = Math.Min(_retries + 1, 4);
            // With a 100 ms interval, the delay grows 200, 400, 800, 1600 and then stays at 1600
            // because retries caps at 4. The 4000 cap only bites for larger intervals, and the
            // delay never drops below twice the round trip plus two frame intervals.
            var backoff = interval * (1 << _retries);
            var delay = Math.Max(2 * rtt + 2 * frameInterval, Math.Min(4_000, backoff));
            _retryAtMs = nowMs + (long)Math.Ceiling(delay + jitter);
        }
    }

    /// <summary>Resets recovery once the stream is proven clean.</summary>
    public void VerifiedKeyframe()
    {
        _pending = false; _retryAtMs = 0; _retries = 0; _confirmed = false; _suspected.Clear();
        _damageFrame = null;
    }
}
