/*
 * Turns decoded packets from the host into session state. Media packets feed per-monitor stream
 * states and the frame reassembler, and audio and print data go to the device modules. The host's
 * hello installs the packet protector, and control messages are routed by type in Dispatch. Most
 * picture and pointer messages are ignored until the start answer sets _startReceived. OnStarted
 * then builds one decoder state per monitor and replays frames held before the start. The static
 * helpers size each monitor's decode queue from its frame rate and the configured backlogs.
 */
using Galnevia.Audio;
using Galnevia.Client.Core.Devices;
using Galnevia.Crypto;
using Galnevia.Media;
using Galnevia.Protocol.Session;
using Galnevia.Transport.Clipboard;
using Galnevia.Transport.Tunnels;
using Galnevia.Transport.Video;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime;
using System.Threading.Channels;

namespace Galnevia.Client.Core;

/// <summary>
/// One live connection to a host: the secure link, the receive path, the playback
/// clock, and the state an interface reads to draw it. Use one session to connect,
/// show what the host sends, and disconnect when done.
/// </summary>
public sealed partial class RemoteSession : IAsyncDisposable, IDeviceSession, ITunnelPort, IClipboardPort, IClipboardSession
{
    /// Handles one media packet; the datagram source when data arrives over UDP.
    private void ProcessMedia(ReadOnlySpan<byte> message, long arrivalMicros)
    {
        // The first byte picks the packet kind; any unlisted kind is counted as unknown media.
        switch (message[0])
        {
            case 48: // video chunk
            case 50: // video parity
            {
                // Every chunk or parity packet tells its stream what the host did:
                // the change, the rate and its reason. A frame's first fresh packet
                // records its change until the reassembler takes the packet.
                if (message.Length >= 2 &&
                    !IsMonitorStream(message[1]))
                {
                    // A packet whose second byte names no monitor this viewer shows is dropped
                    // before any header is parsed. A one-byte packet skips this check and goes on
                    // to the parsers.
                    Interlocked.Increment(ref _deviceCounters.UnknownMediaPackets);
                    return;
                }

                (byte Stream, uint Frame)? said = null;
                // These defaults stay when neither header parses. Then said stays null, so the
                // stream still counts the packet, but Heard gets no change, rate or reason.
                ushort change = default;
                byte rate = default;
                RateReason reason = default;
                VideoChunkHeader chunk = default;
                VideoParityHeader parity = default;
                ReadOnlySpan<byte> payload = default;

                // A failed parse does not drop the packet; it only leaves said null, and the
                // reassembler still receives the packet below.
                if (message[0] == 48 &&
                    VideoChunkHeader.TryRead(message, out chunk, out payload))
                {
                    said = (chunk.StreamId, chunk.FrameId);
                    change = chunk.Change;
                    rate = chunk.Rate;
                    reason = chunk.Reason;
                }
                else if (message[0] == 50 &&
                         VideoParityHeader.TryRead(message, out parity, out payload))
                {
                    said = (parity.StreamId, parity.FrameId);
                    change = parity.Change;
                    rate = parity.Rate;
                    reason = parity.Reason;
                }

                // Every state with this id counts the chunk, whether or not its header parsed;
                // Heard runs only for a parsed header.
                if (message.Length >= 2)
                {
                    foreach (var state in _streams)
                    {
                        if (state.Id == message[1])
                        {
                            Interlocked.Increment(ref state.ChunksReceived);
                            var heardAt = Stopwatch.GetTimestamp();
                            if (said is not null)
                                state.Heard(heardAt, change, rate, reason);
                        }
                    }
                }

                // With no frame identity to record, the frame-change table is only given its
                // ClearIfOverLimit call.
                if (said is null)
                    _frameChanges.ClearIfOverLimit();

                // fresh is true only when the header parsed and TryAdd accepted this stream and
                // frame pair.
                var fresh = said is { } s &&
                            _frameChanges.TryAdd(s.Stream, s.Frame, change);
                var result = _reassembler.Push(message, arrivalMicros);
                // For example, with a fresh first chunk of frame 7 on stream 2, the entry is
                // removed once Push returns anything but Accepted. An accepted packet of a frame
                // still incomplete leaves the entry in place for a later packet of that frame.
                if (fresh && result != VideoChunkResult.Accepted)
                    _frameChanges.Remove(said!.Value.Stream, said!.Value.Frame);
                // RequestKeyframes runs after every video chunk or parity packet, whatever the
                // reassembler returned.
                RequestKeyframes();
                break;
            }
            case 77: // stream alive
            {
                // A keep-alive from one stream; an unknown picture is counted like
                // media this build cannot use.
                StreamAliveHeader alive = default;
                // Unlike audio, a keep-alive that fails to parse counts as unknown media, not as a
                // malformed message.
                if (!StreamAliveHeader.TryRead(message, out alive) ||
                    !IsMonitorStream(alive.StreamId))
                {
                    Interlocked.Increment(ref _deviceCounters.UnknownMediaPackets);
                    return;
                }

                // Before the start answer, IsMonitorStream also admits layout monitors that have
                // no state yet, so this lookup can be null and the keep-alive is then ignored.
                var state = _streamsById[alive.StreamId];
                // The live tracker is told only when Heard, called with its final flag set,
                // returns true.
                if (state is not null &&
                    state.Heard(Stopwatch.GetTimestamp(), alive.Change, alive.Rate, alive.Reason, true))
                    state.Live.Alive(arrivalMicros, alive.Change);
                break;
            }
            case 49: // audio packet
            {
                AudioPacketHeader header = default;
                ReadOnlySpan<byte> opus = default;
                // A short or bad audio header counts as a malformed device message.
                if (!AudioPacketHeader.TryRead(message, out header, out opus))
                {
                    Interlocked.Increment(ref _deviceCounters.MalformedDeviceMessages);
                    return;
                }

                // A well-formed audio packet with no device modules attached is counted as
                // dropped.
                if (_devices is null)
                {
                    Interlocked.Increment(ref _deviceCounters.AudioPacketsDropped);
                    return;
                }
                _devices.OnAudioPacket(header, opus, arrivalMicros);
                break;
            }
            default:
                Interlocked.Increment(ref _deviceCounters.UnknownMediaPackets);
                break;
        }
    }

    /// Whether the packet's picture is one this viewer shows: a stream it holds,
    /// or, before the session started, any monitor of the requested layout.
    private bool IsMonitorStream(byte streamId)
    {
        // A monitor that already has a stream state always qualifies.
        if (_streamsById[streamId] is not null) return true;
        // After the start answer, only monitors with a state qualify. Before it, any monitor id in
        // the requested layout does, so early frames can be held. For example, with layout
        // monitors 1 and 2, a packet for 2 is accepted before start, but is rejected after start
        // if the answer built no state for 2.
        if (Volatile.Read(ref _startReceived) != 0) return false;
        foreach (var d in _parameters.Layout.Monitors)
            if (d.Id == streamId) return true;
        return false;
    }

    /// Handles one message of the bulk channel: print job data, its beginning
    /// and its end.
    private void ProcessBulk(ReadOnlySpan<byte> message)
    {
        // Print data is recognized by its first byte before any general message decoding.
        if (message[0] == 81) // print job data
        {
            PrintJobDataHeader header = default;
            ReadOnlySpan<byte> chunk = default;
            if (!PrintJobDataHeader.TryRead(message, out header, out chunk))
            {
                Interlocked.Increment(ref _deviceCounters.MalformedDeviceMessages);
                return;
            }

            if (_devices is null)
            {
                Interlocked.Increment(ref _deviceCounters.PrintMessagesDropped);
                return;
            }

            _devices.OnPrintData(header, chunk);
            return;
        }

        // Any other bulk message must decode and belong to channel 3; otherwise it counts as
        // malformed.
        if (!SessionMessageCodec.TryRead(message, out var parsed) ||
            SessionChannels.For(parsed!.Type) != 3)
        {
            Interlocked.Increment(ref _deviceCounters.MalformedDeviceMessages);
            return;
        }

        switch (parsed)
        {
            // Begin and end reach the device modules only when they exist. Without them, and for
            // any other channel-3 message, the print-dropped counter rises.
            case PrintJobBeginMessage begin when _devices is not null:
                _devices.OnPrintBegin(begin);
                break;
            case PrintJobEndMessage end when _devices is not null:
                _devices.OnPrintEnd(end);
                break;
            default:
                Interlocked.Increment(ref _deviceCounters.PrintMessagesDropped);
                break;
        }
    }

    /// Takes in the host's hello packet, finishes the key exchange, and swaps in a
    /// protector; on a bad hello it fails the handshake.
    private void AcceptHello(ReadOnlySpan<byte> packet)
    {
        // Either a hello that does not parse or a key exchange that does not complete fails the
        // handshake. The flag is set before the handshake task is faulted.
        if (!HostHello.TryRead(packet, out var hello) ||
            !_handshake.TryComplete(hello, out var keys))
        {
            _handshakeFailed = true;
            _handshakeDone.TrySetException(new RemoteSessionException(
                RemoteSessionError.Handshake,
                "The host did not prove the identity the server announced for it."));
            return;
        }

        // The key material is disposed as soon as the protector has been built from it.
        using (keys)
        {
            // The protector is swapped under _sendGate, so a send holding that gate never sees it
            // change partway.
            using (_sendGate.EnterScope()) _protector = PacketProtector.ForClient(keys);
        }

        // The handshake task completes only after the new protector is in place.
        _handshakeDone.TrySetResult();
    }

    /// <summary>
    /// Routes one decoded control message by its type. Guards on the cases send unmatched messages
    /// to the default branch, where they are counted as direction drops.
    /// </summary>
    private void Dispatch(SessionMessage message)
    {
        switch (message)
        {
            case DiagnosticStopMessage stop:
                _diagnosticRecording?.Receive(stop);
                break;
            case DiagnosticStateMessage state:
                _diagnosticRecording?.Receive(state);
                break;
            case SessionStartedMessage started:
                // The start answer is acted on only after a start was sent, only for a full (not
                // link-only) session, and only once; the Exchange turns a second answer into a
                // no-op. _startReceived is already 1 while OnStarted runs.
                if (Volatile.Read(ref _startSent) != 0 &&
                    !_parameters.LinkOnly &&
                    Interlocked.Exchange(ref _startReceived, 1) == 0)
                    OnStarted(started);
                break;
            case LinkStartedMessage linkStarted:
                // This mirrors the full start: it needs a sent start, a link-only session and a
                // first answer, or it is ignored.
                if (Volatile.Read(ref _startSent) == 0 ||
                    !_parameters.LinkOnly ||
                    Interlocked.Exchange(ref _startReceived, 1) != 0)
                    break;
                // The answer to a link start.
                _linkFeatures = linkStarted.Features;
                // The sample clock restarts just before the session turns Active.
                Volatile.Write(ref _lastSampleTimestamp, Stopwatch.GetTimestamp());
                SetState(RemoteSessionState.Active, EndReason.None, string.Empty);
                _started.TrySetResult();
                break;
            case TunnelOpenedMessage opened when opened.TunnelId == 0:
                // Tunnel zero is the SSH record; only the host's SSH side writes
                // it, so there is nothing to bind.
                _sshAccess?.TrySetResult(opened);
                break;
            case TunnelOpenedMessage opened:
                _tunnels.OnOpened(opened);
                break;
            case SshKeysMessage keys:
                _sshKeys?.TrySetResult(keys);
                break;
            case SshKeyListResultMessage keysResult:
                // A key-list result with no pending request is dropped.
                Volatile.Read(ref _sshKeyList)?.TrySetResult(keysResult);
                break;
            case TrustListResultMessage or TrustResultMessage:
                // The pending trust request is answered only if it expects this reply type and the
                // CompareExchange clears it first. A reply of the other type leaves the request
                // waiting, and a duplicate reply finds null.
                if (Volatile.Read(ref _trustReply) is { } ask &&
                    ask.Type == message.Type &&
                    Interlocked.CompareExchange(ref _trustReply, null, ask) == ask)
                    ask.Answer.TrySetResult(message);
                break;
            case TunnelCloseMessage close:
                _tunnels.OnClose(close);
                break;
            case TunnelWindowMessage window:
                _tunnels.OnWindow(window);
                break;
            case SessionStateMessage state:
                // Paused and Active before the start answer, and any other state kind, change
                // nothing.
                switch (state.State)
                {
                    case SessionStateKind.Ended:
                        // A required entry ends the session, notifying the host without surfacing
                        // a fault.
                        End(state.Reason, state.Text, byHost: true, sayBye: false);
                        break;
                    case SessionStateKind.Paused when Volatile.Read(ref _startReceived) != 0:
                        // A paused picture holds no pointer epoch.
                        lock (_pointerOrderGate) _pointerEpoch = 0;
                        SetState(RemoteSessionState.Paused, state.Reason, state.Text);
                        break;
                    case SessionStateKind.Active when Volatile.Read(ref _startReceived) != 0:
                        SetState(RemoteSessionState.Active, EndReason.None, string.Empty);
                        break;
                }

                break;
            // When SupportsMonitorSelection is false, the three selection messages fall to the
            // default branch and count as direction drops.
            case PhysicalMonitorsMessage catalogue when SupportsMonitorSelection:
                _monitorSelection.Catalogue(catalogue);
                RaisePhysicalMonitorsChanged();
                break;
            case MonitorReadyMessage ready when SupportsMonitorSelection:
                // A completion that Complete rejects changes nothing; otherwise live switching is
                // set for the first monitor in the current list.
                if (!_monitorSelection.Complete(ready)) break;
                var shown = _monitors[0];
                SetLiveSwitching(shown.Id, _monitorSelection.InputBlocked);
                RaisePhysicalMonitorsChanged();
                break;
            case MonitorSelectedMessage selected when SupportsMonitorSelection:
                OnMonitorSelected(selected);
                break;
            case MonitorResizedMessage resized:
                if (Volatile.Read(ref _startReceived) != 0)
                    OnMonitorResized(resized.Monitor);
                break;
            case PointerStateMessage pointer:
                if (Volatile.Read(ref _startReceived) != 0)
                    OnPointerState(pointer.Pointer);
                break;
            case HostFeaturesMessage features:
                // The feature bits are stored as an int so that other threads can read them with
                // Volatile.
                Volatile.Write(ref _hostFeatures, (int)features.Features);
                // A host without physical capture stops any diagnostic recording.
                if ((features.Features & HostFeatures.DiagnosticRecording) == 0)
                    _diagnosticRecording?.Stop(DiagnosticStopReason.Reconfigured, notifyHost: true);
                break;
            case KeyboardLayoutStateMessage state:
                KeyboardLayouts?.OnState(state);
                break;
            // Without the PointerEpochs host feature, epoch messages also count as direction
            // drops.
            case InputEpochMessage epoch when (Host & HostFeatures.PositionedInput) != 0:
                lock (_pointerOrderGate)
                {
                    // Only a strictly larger epoch is adopted, and it resets both order counters.
                    // For example, with last epoch 5, epoch 4 or 5 is ignored and 6 is adopted. A
                    // pause zeroes _pointerEpoch but not _lastPointerEpoch, so only a newer epoch
                    // restores it.
                    if (epoch.Epoch > _lastPointerEpoch)
                    {
                        _lastPointerEpoch = _pointerEpoch = epoch.Epoch;
                        _pointerOrder = _pointerButtonOrder = 0;
                    }
                }

                break;
            case SignInResultMessage result:
                // Two acknowledgements from the host, so two verdicts: the first
                // settles the attempt; a second arriving after the wait ended
                // finds nothing to do.
                if (Interlocked.Exchange(ref _signIn, null) is { } waiting)
                    waiting.TrySetResult(result.Status is WindowsSignInStatus.SignedIn or WindowsSignInStatus.WrongPassword
                        ? result.Status
                        : WindowsSignInStatus.CannotSignIn);
                // Any status other than Succeeded or Declined is reported as NotAvailable.
                break;
            case PointerShapeMessage shape:
                if (Volatile.Read(ref _startReceived) != 0)
                    OnPointerShape(shape);
                break;
            case StreamStalledMessage stalled:
                OnStreamStalled(stalled);
                break;
            case StreamScaledMessage scaled:
                if (Volatile.Read(ref _startReceived) != 0 &&
                    _parameters.ScaledPictures)
                    OnStreamScaled(scaled.Picture);
                break;
            case PongMessage pong:
                OnPong(pong);
                break;
            case PingMessage ping:
                // A ping is answered only when _pongs grants a slot, otherwise it is counted as
                // dropped. The pong echoes the ping's send time with the local clock clamped at
                // zero before the unsigned cast, so -3 becomes 0.
                if (_pongs.TryTake())
                    SendControl(new PongMessage(ping.SentAtMicros,
                        (ulong)Math.Max(0L, _clock())));
                else
                    Interlocked.Increment(ref _dropped);
                break;
            case ByeMessage bye:
                // The host's goodbye ends the session without surfacing a fault.
                End(bye.Reason, bye.Text, byHost: true, sayBye: false);
                break;
            case SessionMovedMessage moved:
                // A move before the start answer is ignored.
                if (Volatile.Read(ref _startReceived) == 0) break;
                // A move can come before the host's final diagnostic summary, or without
                // any recording at all.
                lock (_stateGate)
                {
                    // ??= keeps the first move if several arrive. The wait is at least one second,
                    // so WaitSeconds 0 becomes 1 s. Setting the move and stopping the recording
                    // share _stateGate.
                    _move ??= new SessionMove(moved.Token, TimeSpan.FromSeconds(Math.Max((byte)1, moved.WaitSeconds)));
                    _diagnosticRecording?.Stop(DiagnosticStopReason.SessionEnded, notifyHost: true);
                }
                break;
            case DeviceAnswerMessage answer:
                // Each device message goes to the modules, or is counted as ignored when there are
                // none.
                if (_devices is null) Interlocked.Increment(ref _deviceCounters.AnswersIgnored);
                else _devices.OnAnswer(answer);
                break;
            case DeviceCloseMessage close:
                if (_devices is null) Interlocked.Increment(ref _deviceCounters.AnswersIgnored);
                else _devices.OnClose(close);
                break;
            case DeviceOccupantResultMessage result:
                if (_devices is null) Interlocked.Increment(ref _deviceCounters.AnswersIgnored);
                else _devices.OnOccupantResult(result);
                break;
            case DeviceDemandMessage demand:
                if (_devices is null) Interlocked.Increment(ref _deviceCounters.AnswersIgnored);
                else _devices.OnDemand(demand);
                break;
            case RequestKeyframeMessage request:
                // The device modules answer a keyframe request; without them it is counted.
                if (_devices is null) Interlocked.Increment(ref _deviceCounters.KeyframeRequestsIgnored);
                else _devices.OnKeyframeRequest(request.StreamId);
                break;
            default:
                // A host message that reached this client but from another direction or
                // for a device no module owns is counted, leaving no trace of the packet.
                Interlocked.Increment(ref _deviceCounters.DirectionDrops);
                break;
        }
    }

    /// <summary>
    /// How many frames the video decoder's queue keeps for one monitor, from the
    /// options and the rate it decodes at: the configured queue length, or the
    /// frames the configured backlog holds at that rate if that is more.
    /// </summary>
    internal static int DecodeQueueFrames(RemoteSessionOptions options,
        SessionParameters parameters, byte monitorId)
        => DecodeQueueFrames(options, parameters, monitorId,
            parameters.Profile == SessionProfile.Game);

    /// <summary>
    /// How many frames the video decoder's queue keeps for one monitor, under the
    /// game backlog or the normal one. The backlogs are times, so a higher frame
    /// rate holds more frames.
    /// </summary>
    internal static int DecodeQueueFrames(RemoteSessionOptions options,
        SessionParameters parameters, byte monitorId, bool moving, int target = 0)
    {
        // For example, at 60 fps with a 0.25 s backlog and a queue length of 8, ceil(15) = 15
        // frames. A negative backlog or 0 fps falls back to the queue length.
        var fps = DecodeQueueRate(parameters, monitorId, target);
        // A game profile always uses the game backlog, so its normal and moving sizes are equal.
        var backlog = moving || parameters.Profile == SessionProfile.Game
            ? options.GameDecodeBacklog
            : options.DecodeBacklog;
        return Math.Max(options.DecodeQueueLength,
            (int)Math.Ceiling(fps * Math.Max(backlog.TotalSeconds, 0)));
    }

    /// <summary>
    /// How long one monitor's decode queue lasts at the rate it decodes at.
    /// </summary>
    internal static TimeSpan DecodeQueueTime(RemoteSessionOptions options,
        SessionParameters parameters, byte monitorId)
        => DecodeQueueTime(options, parameters, monitorId,
            parameters.Profile == SessionProfile.Game);

    /// <summary>
    /// One monitor's queue time under the game backlog or the normal one; before
    /// the rate is known, the configured backlog itself.
    /// </summary>
    internal static TimeSpan DecodeQueueTime(RemoteSessionOptions options,
        SessionParameters parameters, byte monitorId, bool moving, int target = 0)
    {
        var fps = DecodeQueueRate(parameters, monitorId, target);
        // A rate of zero means it is unknown.
        if (fps <= 0)
            return moving || parameters.Profile == SessionProfile.Game
                ? options.GameDecodeBacklog
                : options.DecodeBacklog;
        // The queue-length floor can make this longer than the backlog. For example, at 30 fps
        // with a 0.1 s backlog and a length of 8, ceil(3) becomes 8 frames, giving 8 / 30 ≈ 0.27
        // s.
        return TimeSpan.FromSeconds(DecodeQueueFrames(options, parameters, monitorId,
            moving, target) / (double)fps);
    }

    /// The frame rate a backlog needs frames for: a state's own request when
    /// one is registered, clamped to the source that actually arrives at.
    private static int DecodeQueueRate(SessionParameters parameters,
        byte monitorId, int target)
    {
        var fps = StreamFps(parameters, monitorId);
        // A target of zero or less means no request. For example, with a 60 fps source, target 30
        // gives 30 and target 120 gives 60.
        return target <= 0 ? fps : Math.Min(target, fps);
    }

    private int EffectiveRate(byte monitorId)
    {
        // The stream's live target rate; before any is known, the capped source rate.
        var live = _streamsById[monitorId]?.TargetRate ?? 0;
        return live > 0 ? live : StreamFps(parameters: _parameters, monitorId);
    }

    /// <summary>
    /// If the layout lists an id twice, the last monitor's refresh rate wins; an absent id gives 0.
    /// </summary>
    private static int StreamFps(SessionParameters parameters, byte monitorId)
    {
        int refresh = 0;
        foreach (var d in parameters.Layout.Monitors)
            if (d.Id == monitorId) refresh = d.RefreshHz;
        // Fps 0 means no cap, so the refresh rate is used, and an unknown refresh rate yields the
        // cap. For example, Fps 60 with 144 Hz gives 60, and both zero gives 0.
        return parameters.Fps == 0 ? refresh
            : refresh <= 0 ? parameters.Fps
            : Math.Min(parameters.Fps, refresh);
    }

    /// <summary>
    /// Handles the host's start answer: builds a stream state per started monitor, publishes them,
    /// replays held frames, and completes the start.
    /// </summary>
    private void OnStarted(SessionStartedMessage started)
    {
        // Every queue is sized for both its normal and its game backlog from the
        // first frame on.
        var gameSession = _parameters.Profile == SessionProfile.Game;

        // Build every decoder before activating any state, so a failed factory
        // disposes the decoders already built before any state starts.
        var built = new List<StreamState>(started.Monitors.Count);
        try
        {
            foreach (var monitor in started.Monitors)
            {
                // With no factory, or a factory that returns null, the built-in H.264 decoder is
                // used.
                var decoder = _options.DecoderFactory?.Invoke() ?? new FfmpegH264Decoder();
                // Each state gets both queue sizes up front, plus a motion gauge seeded with the
                // monitor's effective rate.
                built.Add(new StreamState(this, monitor, decoder,
                    DecodeQueueFrames(_options, _parameters, monitor.Id, moving: false),
                    DecodeQueueFrames(_options, _parameters, monitor.Id, moving: true),
                    new MotionGauge(EffectiveRate(monitor.Id), _options.Motion))
                {
                    // A game session's pictures move and show at once.
                    Moving = gameSession,
                    ShowAtOnce = gameSession,
                });
            }
        }
        catch (Exception ex)
        {
            // Only decoders of states already added are disposed. The session ends with a surfaced
            // decoder fault, and _started is never completed here.
            foreach (var state in built) state.Decoder.Dispose();
            End(EndReason.Error, "the video decoder could not be created: " + ex.Message,
                byHost: false, sayBye: true);
            return;
        }

        // One timestamp serves _liveFrom, every silence reset, and Heard for the replayed frames.
        var now = Stopwatch.GetTimestamp();
        Volatile.Write(ref _liveFrom, now);
        PointerMotion?.Restart(AudioClock.NowMicros());

        foreach (var state in built)
        {
            // The state is published before Start. Until this line, IsMonitorStream rejects its
            // packets, because _startReceived is already set.
            _streamsById[state.Id] = state;
            state.Silence.Reset(now);
            state.Start();

            // The session's first frames may have arrived before this point. They queued
            // under the link's monitor layout; re-file them under the accepted one and
            // judge the stream by when they arrived, not by when we looked.
            if (_held.Remove(state.Id, out var held))
            {
                // Held frames replay in arrival order, each timed from its own recorded arrival.
                foreach (var step in held.Frames)
                {
                    state.ObserveArrival(step.Timing);
                    state.Heard(now, step.Change, step.Rate, step.Reason);
                    state.Enqueue(step);
                }
                // A gap among the held frames makes the stream wait for a keyframe.
                if (held.Gap) state.AwaitingKeyframe = true;
            }
        }

        // Held frames for monitors the start answer did not include are released.
        foreach (var frames in _held.Values) frames.Release();
        _held.Clear();
        _heldBytes = 0;
        // Both arrays are replaced whole, after every state has started. ProcessMedia sees the old
        // _streams until this assignment.
        _monitors = [.. started.Monitors];
        _streams = built.ToArray();

        // The order matters: sample clock, Active state, devices, and only then are waiters on
        // _started released.
        Volatile.Write(ref _lastSampleTimestamp, Stopwatch.GetTimestamp());
        SetState(RemoteSessionState.Active, EndReason.None, string.Empty);
        StartDevices();
        _started.TrySetResult();
    }

    /// The host resized a captured monitor's picture: the stream restarts under the
    /// new size, and the replacement monitor list carries the new resolution so a pane
    /// rebuilds to the right aspect.
    private void OnMonitorResized(StartedMonitor monitor)
    {
        // An unknown monitor, or a Resize that reports no change, is ignored.
        var state = _streamsById[monitor.Id];
        if (state is null || !state.Resize(monitor.Width, monitor.Height)) return;
        state.RestartLive();

        // The list is copied, edited and assigned whole, so readers holding the old array keep a
        // consistent view.
        var list = _monitors.ToArray();
        for (var i = 0; i < list.Length; i++)
            if (list[i].Id == monitor.Id) list[i] = monitor;
        _monitors = list;

        // Frames captured under the old size describe a different desktop, so the
        // diagnostic recording stops.
        _diagnosticRecording?.Stop(DiagnosticStopReason.Reconfigured, notifyHost: true);

        // The exception is swallowed so that a handler cannot break message handling.
        try { MonitorResized?.Invoke(monitor); } catch { /* an observer's fault is its own */ }
    }

    private void OnPointerState(PointerState pointer)
    {
        // The packed position is marked with PointerSaid and stored in one volatile write.
        Volatile.Write(ref _pointer, Pack(pointer) | PointerSaid);
        try { PointerStateChanged?.Invoke(pointer); } catch { /* an observer's fault is its own */ }
    }

    /// <summary>
    /// The host scaled a stream to a new picture size: the captured video arrives
    /// at that size from now on. The diagnostic recording stops, since its frames
    /// belong to the old picture.
    /// </summary>
    private void OnStreamScaled(StartedMonitor picture)
    {
        // A picture for a monitor with no stream state is ignored.
        if (_streamsById[picture.Id] is null) return;

        _diagnosticRecording?.Stop(DiagnosticStopReason.Reconfigured, notifyHost: true);

        try { StreamScaled?.Invoke(picture); } catch { /* an observer's fault is its own */ }
    }

    private void OnPointerShape(PointerShapeMessage shape)
    {
        // The shape is stored before observers are told.
        _pointerShape = shape;
        try { PointerShapeChanged?.Invoke(shape); } catch { /* an observer's fault is its own */ }
    }

    /// <summary>
    /// The layout is: Y in bits 0–15, X in bits 16–31, the monitor id in bits 32–39, and shown at
    /// bit 40. For example, shown on monitor 2 at (100, 50) gives
    /// (1&lt;&lt;40)|(2&lt;&lt;32)|(100&lt;&lt;16)|50.
    /// </summary>
    private static long Pack(PointerState pointer)
        => (pointer.Shown ? 1L << 40 : 0) | ((long)pointer.MonitorId << 32) |
           ((long)pointer.X << 16) | pointer.Y;

    /// <summary>
    /// Reverses Pack, reading each field back by shift and narrowing cast.
    /// </summary>
    private static PointerState Unpack(long packed) => new(
        (packed & (1L << 40)) != 0,
        (byte)(packed >> 32),
        (ushort)(packed >> 16),
        (ushort)packed);
}
