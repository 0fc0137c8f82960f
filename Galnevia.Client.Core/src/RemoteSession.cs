/*
 * Carries the client side of a live session: local input, keyframe requests, trust changes and a
 * Windows sign-in go out through SendInput or SendControl, and incoming traffic comes back through
 * one queue. Transport callbacks copy each datagram into `_incoming`, and PumpAsync alone reads
 * that queue, so Process can reuse one plaintext buffer while it decrypts and routes by channel.
 * Request and reply pairs share slots (`_trustReply`, `_signIn`, `_sshKeyList`) that a reply or
 * End completes, and End frees every waiter so no caller hangs once the session is over. State
 * changes go through `_stateGate`, and End wins over SetState once `_ended` is set.
 */
using System.Security.Cryptography;
using System.Threading.Channels;
using Galnevia.Audio;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Client.Core.Devices;
using Galnevia.Protocol.Session;
using Galnevia.Crypto;
using Galnevia.Crypto.Tickets;
using Galnevia.Media;
using Galnevia.Protocol;
using Galnevia.Protocol.Signaling;
using Galnevia.Diagnostics;
using Galnevia.Transport;
using Galnevia.Transport.Clipboard;
using Galnevia.Transport.Tunnels;

namespace Galnevia.Client.Core;

// The client's live session: it connects to the host, completes the handshake, and keeps the
// session alive. The caller watches `Completion`.
public sealed partial class RemoteSession : IAsyncDisposable, IDeviceSession, ITunnelPort, IClipboardPort, IClipboardSession
{
	/// <summary>
	/// A TrustResultMessage becomes a result whose status is checked against the known values.
	/// Anything else, including no reply, becomes Failed with the refusal text, an empty account
	/// and zero counts.
	/// </summary>
	private async Task<TrustChangeResult> ChangeTrustAsync(SessionMessage request, CancellationToken cancellationToken)
	{
		var (reply, refusal) = await RequestTrustAsync(request, SessionMessageType.TrustResult, cancellationToken)
			.ConfigureAwait(false);
		return reply is TrustResultMessage result
			? new TrustChangeResult(KnownTrustStatus(result.Status), result.Text, result.Account, result.Closed, result.Keys)
			: new TrustChangeResult(TrustStatus.Failed, refusal, string.Empty, 0, 0);
	}

	// A status this build does not know counts as a failure.
	private static TrustStatus KnownTrustStatus(TrustStatus status)
	{
		return Enum.IsDefined(status) ? status : TrustStatus.Failed;
	}

	// One trust request at a time; the answer, or why there is none.
	private async Task<(SessionMessage? Reply, string Refusal)> RequestTrustAsync(SessionMessage request,
		SessionMessageType replyType, CancellationToken cancellationToken)
	{
		// This throws rather than returning a refusal, so a caller learns that the host is too old
		// apart from an ordinary failed answer.
		if (!_linkFeatures.HasFlag(LinkFeatures.Trust))
		{
			throw new InvalidOperationException("the PC does not manage trust: its Galnevia is older");
		}

		// If cancellation comes while waiting here, it throws before the try, so a gate that was
		// never taken is not released.
		await _trustGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// An answer still owed to the previous request is awaited first.
			var previous = Volatile.Read(in _trustReply);
			if (previous is not null)
			{
				// A timeout here reaches the outer catch, so the new request is refused with the
				// "no answer" text and never sent; the request that got no answer gives up the slot,
				// so the next call is sent.
				try
				{
					await previous.Answer.Task.WaitAsync(_options.LinkTimeout, cancellationToken).ConfigureAwait(false);
				}
				catch (TimeoutException)
				{
					Interlocked.CompareExchange(ref _trustReply, null, previous);
					throw;
				}
			}

			// The slot is published before anything is sent, so from here on End can complete it
			// with null, which the method reports as "the session ended".
			var pending = new TrustReply(replyType);
			Volatile.Write(ref _trustReply, pending);
			var sent = false;
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				// This covers an End that ran before the slot was written: that End found no slot
				// to free, so the method must notice the end by itself.
				if (Volatile.Read(in _ended) != 0)
				{
					return (null, "the session ended");
				}

				sent = SendControl(request);
				if (!sent)
				{
					return (null, Volatile.Read(in _ended) != 0 ? "the session ended" : "the connection could not take the request");
				}

				var reply = await pending.Answer.Task.WaitAsync(_options.LinkTimeout, cancellationToken).ConfigureAwait(false);
				return reply is null ? (null, "the session ended") : (reply, string.Empty);
			}
			finally
			{
				if (!sent)
				{
					// Only a request that never went out clears the slot, and only while the slot
					// still holds this request. A sent request stays in the slot so the next call
					// waits for its answer first.
					Interlocked.CompareExchange(ref _trustReply, null, pending);
				}
			}
		}
		catch (TimeoutException)
		{
			// A LinkTimeout of 30 seconds gives "no answer within 30 s", and fractions are rounded
			// to whole seconds. Cancellation is not caught and reaches the caller.
			return (null, $"no answer within {_options.LinkTimeout.TotalSeconds:0} s");
		}
		finally
		{
			_trustGate.Release();
		}
	}

	/// <summary>
	/// Every refusal returns Unavailable; only null arguments throw. The user name must be 1 to 256
	/// UTF-8 bytes, so 100 three-byte characters (300 bytes) are refused, and the password must be
	/// 1 to 512 bytes. `_signInAsked` is checked last, so only a call that passes every other check
	/// flips it to 1, and any later call is refused.
	/// </summary>
	public async Task<WindowsSignInStatus> SignInToWindowsAsync(string user, byte[] passwordUtf8,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(user);
		ArgumentNullException.ThrowIfNull(passwordUtf8);
		// Continuations run asynchronously, so End or the reply handler completing this source
		// does not resume this method inline on its own thread.
		var answer = new TaskCompletionSource<WindowsSignInStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
		// The finally also runs on every early return, so the caller's password buffer is zeroed
		// on refusal as well as after sending.
		try
		{
			if ((Host & HostFeatures.WindowsSignIn) == 0
			    || !Granted(TicketGrants.WindowsSignIn, "the sign-in to Windows")
			    || State != RemoteSessionState.Active
			    || _monitorSelection.InputBlocked
			    || user.Length == 0 || System.Text.Encoding.UTF8.GetByteCount(user) > 256
			    || passwordUtf8.Length is 0 or > 512
			    || Interlocked.CompareExchange(ref _signInAsked, 1, 0) != 0)
			{
				return WindowsSignInStatus.CannotSignIn;
			}

			// The answer source is published before the send, so End can complete it with
			// Unavailable even when the reply never comes.
			Volatile.Write(ref _signIn, answer);
			if (!SendControl(new WindowsSignInMessage(user, passwordUtf8)))
			{
				return WindowsSignInStatus.CannotSignIn;
			}
		}
		finally
		{
			// The password does not stay behind in the caller's buffer.
			CryptographicOperations.ZeroMemory(passwordUtf8);
		}

		try
		{
			// Running past SignInTimeout gives Unavailable, while cancellation reaches the caller.
			// The finally clears the slot only if it still holds this answer.
			return await answer.Task.WaitAsync(_options.SignInTimeout, cancellationToken).ConfigureAwait(false);
		}
		catch (TimeoutException)
		{
			return WindowsSignInStatus.CannotSignIn;
		}
		finally
		{
			Interlocked.CompareExchange(ref _signIn, null, answer);
		}
	}

	public bool IsHostAuthenticated => _hostAuthenticated;
	/// <summary>
	/// End and SetState write both fields under `_stateGate`, so reading them under the same lock
	/// gives a reason and text that belong together.
	/// </summary>
	public EndReason Reason { get { lock (_stateGate) return _endReason; } }
	public string? ReasonText { get { lock (_stateGate) return _endText; } }
	public Task<RemoteSessionEnd> Completion => _completion.Task;

	public RemoteSessionStatistics? Statistics => _statistics;

	// a live reading of the session, counters and report, available already while it opens
	public RemoteSessionStatistics? SnapshotStatistics()
	{
		// The keyboard report is taken separately and added to the sample. It is null when there
		// is no KeyboardLayouts.
		var statistics = Sample();
		return statistics with { Keyboard = KeyboardLayouts?.SnapshotReport() };
	}

	// How often a lost reliable message queued the end of the session; for tests.
	internal long EndsQueuedForLoss => Interlocked.Read(in _lossEndsQueued);

	// Every endpoint the session has; empty when the host refused the device grant,
	// runs an older Galnevia, or has granted no transports.
	public IReadOnlyList<DeviceStatus> Devices => _devices?.Snapshot() ?? [];

	/// <summary>
	/// This returns null on every failure, with `text` holding the message for the user. The
	/// generic text is set before parsing, so the decode, parse and verdict failures all share it.
	/// A decode buffer as long as the Base64 string is always large enough.
	/// </summary>
	private static SessionTicket? ReadTicket(ClientSignaling signaling, IdentityPublicKey self,
		SessionReadySignal ready, IdentityPublicKey want, Action<string>? trace, out string? text)
	{
		if (string.IsNullOrEmpty(ready.Ticket))
		{
			trace?.Invoke("the server gave no ticket");
			text = "The server gave no ticket for the session.";
			return null;
		}

		text = "The server gave a ticket that does not hold.";
		var box = new byte[ready.Ticket.Length];
		if (!Convert.TryFromBase64String(ready.Ticket, box, out var written)
			|| !SessionTicket.TryParse(box.AsSpan(0, written), out var ticket))
		{
			trace?.Invoke("the ticket of the server cannot be read");
			return null;
		}

		// The session id is copied into a 16-byte stack buffer for the verifier.
		Span<byte> sessionId = stackalloc byte[16];
		ready.SessionId.CopyTo(sessionId);
		var verdict = signaling.TicketVerifier.Check(ticket, sessionId, self, default, signaling.ServerNow, 300);
		// A ticket can pass every check and still name another host than the one wanted, and that
		// case is reported as WrongHost.
		if (verdict == TicketVerdict.Ok && ticket.HostIdentity != want)
		{
			verdict = TicketVerdict.WrongIdentity;
		}

		if (verdict != TicketVerdict.Ok)
		{
			trace?.Invoke($"the ticket of the server is turned down: {verdict}");
			return null;
		}

		return ticket;
	}

	/// <summary>
	/// This checks one grant bit of the ticket's limits. A missing grant is traced by name and
	/// answered with false.
	/// </summary>
	private bool Granted(TicketGrants grant, string what)
	{
		if ((_limits.Grants & grant) != 0)
		{
			return true;
		}

		_options.SessionTrace?.Invoke(what + ": not in the ticket of the session, not sent");
		return false;
	}

	public bool SendKey(ushort scanCode, bool extended = false, bool up = false)
	{
		// The flags are combined, so an extended key release carries Extended|Up and an ordinary
		// press carries None.
		return SendInput(new KeyMessage(scanCode, (extended ? KeyFlags.Extended : KeyFlags.None)
		                                          | (up ? KeyFlags.Up : KeyFlags.None)));
	}

	public bool SendKeyboardIndicators(LockKeys known, LockKeys on)
	{
		return SendInput(new KeyboardIndicatorsMessage(known, on));
	}

	public bool SendText(string text)
	{
		// Text that fails the validity check returns false without sending anything.
		return TextInputMessage.IsValidText(text) && SendInput(new TextInputMessage(text));
	}

	/// <summary>
	/// The position must fall inside a known monitor. On a 1920×1080 monitor, x=1920 is refused
	/// because the test is x &lt; Width.
	/// </summary>
	public bool SendPointerAbs(byte monitorId, ushort x, ushort y)
	{
		if (!ContainsPointer(monitorId, x, y))
		{
			return false;
		}

		if ((Host & HostFeatures.PositionedInput) == 0)
		{
			return SendInput(new PointerAbsMessage(monitorId, x, y));
		}

		// With ordered pointer reports, each move takes the next order number and carries the
		// order of the last button sent. An epoch of 0 or blocked input refuses the move, and
		// checked makes an order overflow throw.
		lock (_pointerOrderGate)
		{
			return _pointerEpoch != 0 && !_monitorSelection.InputBlocked
			                          && SendInput(new PointerPositionMessage(checked(++_pointerOrder), monitorId, x, y, _pointerButtonOrder, _pointerEpoch));
		}
	}

	public bool SendPointerRel(short dx, short dy)
	{
		bool sent;
		if (SupportsMonitorSelection) // ordered reports on a known stream: a late one drops, no reorder table
		{
			lock (_pointerOrderGate)
			{
				sent = _pointerEpoch != 0 && SendInput(new PointerRelEpochMessage(_pointerEpoch, dx, dy));
			}
		}
		else
		{
			sent = SendInput(new PointerRelMessage(dx, dy));
		}

		// PointerMotion counts both the moves that were sent and the moves that were refused.
		PointerMotion?.Sent(sent);
		return sent;
	}

	public bool SendButton(PointerButton button, bool down)
	{
		if ((Host & HostFeatures.PositionedInput) != 0)
		{
			// With ordered pointer reports, even a plain button goes through the ordered path,
			// with a zero position and hasPosition false.
			return SendOrderedButton(0, 0, 0, button, down, false);
		}

		return SendInput(new ButtonMessage(button, down));
	}

	public bool SendButtonAt(byte monitorId, ushort x, ushort y, PointerButton button, bool down)
	{
		if ((Host & HostFeatures.PositionedInput) == 0)
		{
			return SendButton(button, down);
		}

		if (!ContainsPointer(monitorId, x, y))
		{
			// A release must never be stranded: it goes out without a position.
			return !down && SendButton(button, false);
		}

		// A press outside any known monitor returns false, while a press inside one goes out
		// ordered and carries its position.
		return SendOrderedButton(monitorId, x, y, button, down, true);
	}

	private bool SendOrderedButton(byte monitorId, ushort x, ushort y, PointerButton button, bool down, bool hasPosition)
	{
		// One gate with the position: a move first re-checks the epoch, and a switch's ack advances the
		// epoch between a check and its button otherwise.
		lock (_pointerOrderGate)
		{
			if (_pointerEpoch == 0 || _monitorSelection.InputBlocked)
			{
				return false;
			}

			var order = checked(++_pointerOrder);
			if (!SendInput(new ButtonAtMessage(order, monitorId, x, y, button, down, hasPosition, _pointerEpoch)))
			{
				return false;
			}

			// Only a button that was sent records its order. After button order 7 goes out, the
			// next move takes order 8 and carries 7.
			_pointerButtonOrder = order;
			return true;
		}
	}

	private bool ContainsPointer(byte monitorId, ushort x, ushort y)
	{
		// The monitor list is searched in order. An unknown monitor id contains no point.
		foreach (var monitor in _monitors)
		{
			if (monitor.Id == monitorId)
			{
				return x < monitor.Width && y < monitor.Height;
			}
		}

		return false;
	}

	public bool SendWheel(short delta, bool horizontal = false)
	{
		return SendInput(new WheelMessage(delta, horizontal));
	}

	public bool SendSas()
	{
		return SendInput(new SendSasMessage());
	}

	public bool RequestKeyframe(byte streamId)
	{
		// A keyframe is asked for only while the session is Active.
		return State == RemoteSessionState.Active && SendControl(new RequestKeyframeMessage(streamId));
	}

	public bool CloseDevice(byte redirectId)
	{
		// Without a device session, both close requests return false.
		return _devices?.CloseByUser(redirectId) ?? false;
	}

	public bool CloseDeviceOccupant(byte redirectId, uint token, bool force = false)
	{
		return _devices?.RequestOccupantClose(redirectId, token, force) ?? false;
	}

	public DeviceStatistics GetDeviceStatistics()
	{
		var report = _deviceCounters.Snapshot();
		return report with { Outcomes = _devices?.Report() };
	}

	public Task DisconnectAsync()
	{
		// If End already ran, this call does not end again but still returns the same cleanup
		// task, so repeated disconnects and DisposeAsync all wait for the one cleanup.
		End(EndReason.ClientRequested, "disconnected by the client", false, true);
		return _cleaned.Task;
	}

	public async ValueTask DisposeAsync()
	{
		await DisconnectAsync().ConfigureAwait(false);
	}

	private static long DefaultClock()
	{
		// Stopwatch ticks here are 100 ns each, so dividing by 10 gives microseconds. For example,
		// 2.5 ms elapsed is 25000 ticks, which adds 2500 µs to ClockBaseMicros.
		return ClockBaseMicros + System.Diagnostics.Stopwatch.GetElapsedTime(ClockBaseTimestamp).Ticks / 10;
	}

	/// <summary>
	/// Only the first caller ends the session, because `_ended` is swapped inside `_stateGate`.
	/// Later calls return false. A move target is kept only when the host ended the session for a
	/// reason other than Moved.
	/// </summary>
	private bool End(EndReason reason, string text, bool byHost, bool sayBye)
	{
		SessionMove? move;
		RemoteSessionEnd final;
		lock (_stateGate)
		{
			if (Interlocked.Exchange(ref _ended, 1) != 0)
			{
				return false;
			}

			_endReason = reason;
			_endText = text;
			Volatile.Write(ref _state, (int)RemoteSessionState.Ended);
			_diagnosticRecording?.Stop(DiagnosticStopReason.SessionEnded, sayBye);
			RestartLive();
			_devices?.OnSessionEnded();
			move = byHost && reason != EndReason.Superseded ? _move : null;
			Raise(new RemoteSessionStateChange(RemoteSessionState.Ended, reason, text) { Move = move });
		}

		final = new RemoteSessionEnd(reason, text) { Move = move };

		// If the end carries its own error, that error is used. Otherwise the failure reads, for
		// example, "The session ended before it started (Expired): connection lost", and the ": …"
		// part is left out when the text is empty. TrySetException does nothing to a task that has
		// already completed, so only callers still waiting see this failure.
		var failure = final.Error is { } error
			? new RemoteSessionException(error, text, null) { Reason = reason }
			: new RemoteSessionException(RemoteSessionError.Transport,
				$"The session ended before it started ({reason}){(text.Length > 0 ? ": " + text : string.Empty)}", null)
			{
				Reason = reason
			};
		// Whoever still waits for the handshake or the start learns why it will not come.
		_handshakeDone.TrySetException(failure);
		_started.TrySetException(failure);
		// The sign-in the local user asked for ends with the session.
		Interlocked.Exchange(ref _signIn, null)?.TrySetResult(WindowsSignInStatus.CannotSignIn);
		// So does an SSH-key listing.
		Interlocked.Exchange(ref _sshKeyList, null)?.TrySetResult(new SshKeyListResultMessage(SshKeysStatus.Failed, "the session ended", ReadOnlyMemory<byte>.Empty));
		// A shutdown in the middle of an answer: the waiting side is freed rather than left hanging.
		Interlocked.Exchange(ref _trustReply, null)?.Answer.TrySetResult(null);
		// The cleanup runs off the pump thread: DisposeAsync of the stack can wait behind a dispatch
		// that is running on that very thread.
		_ = Task.Run(() => CleanupAsync(byHost, sayBye, text));
		// Completion is set last, after every pending request has been freed.
		_completion.TrySetResult(final);
		return true;
	}

	/// <summary>
	/// This does nothing after the end or when the state does not change. Pausing suspends the
	/// stream silence watchers and marks the sample as paused. Resuming from Paused resets them to
	/// the resume timestamp. `_state` is compared before the new value is written, which is how a
	/// resume is told apart from the first activation.
	/// </summary>
	private void SetState(RemoteSessionState state, EndReason reason, string text)
	{
		lock (_stateGate)
		{
			if (Volatile.Read(in _ended) != 0 || _state == (int)state)
			{
				return;
			}

			_endReason = reason;
			_endText = text;
			if (state == RemoteSessionState.Paused)
			{
				RestartLive();
				Interlocked.Exchange(ref _pausedSinceSample, 1);
				foreach (var monitor in _streams)
				{
					monitor.Silence.Suspend();
				}
			}
			else if (state == RemoteSessionState.Active && _state == (int)RemoteSessionState.Paused)
			{
				var resumed = System.Diagnostics.Stopwatch.GetTimestamp();
				RestartLive();
				foreach (var monitor in _streams)
				{
					monitor.Silence.Reset(resumed);
				}
			}

			Volatile.Write(ref _state, (int)state);
			if (state == RemoteSessionState.Paused)
			{
				_diagnosticRecording?.Stop(DiagnosticStopReason.Paused, true);
			}
			_devices?.OnSessionState(state == RemoteSessionState.Active);
			if (state == RemoteSessionState.Active)
			{
				KeyboardLayouts?.OnActive();
			}
			Raise(new RemoteSessionStateChange(state, reason, text));
		}
	}

	private void Raise(RemoteSessionStateChange change)
	{
		try
		{
			StateChanged?.Invoke(change);
		}
		catch (Exception)
		{
			// A bad subscriber must not break the session: this runs on the transport thread.
		}
	}

	private void OnYieldAsked(SessionYieldSignal asked)
	{
		// Only a question for this session, asked before the end, reaches the YieldAsked handler.
		var ask = asked.SessionId == SessionId && Volatile.Read(in _ended) == 0 ? YieldAsked : null;
		if (ask is null)
		{
			// No one to show the question to, or a different session: answered at once, so the host
			// does not wait.
			_ = _signaling.AnswerYieldAsync(asked.SessionId, true);
		}
		else
		{
			// A negative number of seconds from the host is clamped to zero.
			ask(TimeSpan.FromSeconds(Math.Max(0, asked.Seconds)));
		}
	}

	// An end announced through signalling takes effect after a grace period, so the host's own
	// word on the connection can still arrive first.
	private void OnSignalingEnd(SessionEndSignal end)
	{
		if (end.SessionId != SessionId || Volatile.Read(in _ended) != 0)
		{
			return;
		}

		// End is idempotent, so if the connection ended the session during the grace period, this
		// later call does nothing.
		_ = Task.Run(async () =>
		{
			await Task.Delay(SignalingEndGrace).ConfigureAwait(false);
			End(EndReason.Timeout, "ended through signalling: " + (end.Reason ?? "no reason given"), true, false);
		});
	}

	private void OnMessage(byte channel, ReadOnlySpan<byte> payload)
	{
		// The pump owns the buffer until the message is dispatched; the transport thread only copies.
		var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(Math.Max(payload.Length, 1));
		payload.CopyTo(buffer);
		if (!_incoming.Writer.TryWrite(new Incoming(IncomingKind.Packet, channel, buffer, payload.Length,
			    default, Galnevia.Audio.AudioClock.NowMicros())))
		{
			// The feed is full and the packet is dropped. A lost reliable message cannot be skipped over:
			// the session ends.
			System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
			Interlocked.Increment(ref _dropped);
			// Channels 0 and 3 are the ones counted here as carrying reliable messages.
			if (channel is 0 or 3)
			{
				Interlocked.Increment(ref _deviceCounters.ReliableMessagesLost);
				QueueEndForLoss();
			}
		}
	}

	private void QueueEndForLoss()
	{
		// Only the first loss queues an end, and `_lossEndsQueued` counts the times that happened.
		// The end runs on the thread pool, not on the transport thread that found the loss.
		if (Interlocked.CompareExchange(ref _lossEndQueued, 1, 0) != 0)
		{
			return;
		}

		Interlocked.Increment(ref _lossEndsQueued);
		ThreadPool.QueueUserWorkItem(static session => session.End(EndReason.Timeout,
			"the client could not keep up: a reliable message of the host was lost", false, true), this,
			preferLocal: false);
	}

	private void OnDisconnected(SessionDisconnectReason reason)
	{
		// A disconnect that cannot be queued ends the session directly from the thread pool.
		if (!_incoming.Writer.TryWrite(new Incoming(IncomingKind.Disconnected, 0, null, 0, reason, 0)))
		{
			// The one message that must land; the feed carrying it is frozen.
			ThreadPool.QueueUserWorkItem(state =>
			{
				var (self, disconnect) = (ValueTuple<RemoteSession, SessionDisconnectReason>)state!;
				self.End(EndReason.Timeout, "connection lost: " + disconnect, true, false);
			}, (this, reason));
		}
	}

	// The single consumer of what the transport read: packets, disconnects and timer ticks.
	private async Task PumpAsync()
	{
		var reader = _incoming.Reader;
		// The loop lasts until the queue's writer completes. After the end, packets are no longer
		// processed, but each rented buffer is still returned.
		while (await reader.WaitToReadAsync().ConfigureAwait(false))
		{
			while (reader.TryRead(out var message))
			{
				switch (message.Kind)
				{
					case IncomingKind.Disconnected:
						End(EndReason.Timeout, "connection lost: " + message.Reason, true, false);
						break;
					case IncomingKind.Tick:
						if (Volatile.Read(in _ended) == 0)
						{
							OnTick();
						}

						break;
					default:
						try
						{
							if (Volatile.Read(in _ended) == 0)
							{
								// Any exception from processing one packet is counted as a
								// rejection, and the pump carries on with the next item.
								Process(message.Channel, message.Buffer.AsSpan(0, message.Length), message.ArrivalMicros);
							}
						}
						catch (Exception)
						{
								// no secret, key, or packet data: this runs on a background thread and the counter / boolean is enough
								Interlocked.Increment(ref _rejected);
						}
						finally
						{
							System.Buffers.ArrayPool<byte>.Shared.Return(message.Buffer);
						}

						break;
				}
			}
		}
	}

	// Opens one datagram and routes it by its channel.
	private void Process(byte channel, ReadOnlySpan<byte> packet, long arrivalMicros)
	{
		var protector = _protector;
		if (protector is null)
		{
			// Before the handshake is done, only the host's hello on the control channel means anything.
			if (channel == 0 && !_handshakeFailed)
			{
				AcceptHello(packet);
			}

			return;
		}

		// A packet must be more than 24 bytes long, and the plaintext must not exceed
		// MaxPlaintextSize. A 124-byte packet, for example, allows 100 bytes of plaintext.
		var plaintextLength = packet.Length - 24;
		if (plaintextLength < 1 || plaintextLength > MaxPlaintextSize)
		{
			Interlocked.Increment(ref _rejected);
			return;
		}

		// The plaintext buffer only grows and is reused across packets, which is sound only
		// because the pump is the single caller.
		if (_plaintext.Length < plaintextLength)
		{
			_plaintext = new byte[plaintextLength];
		}

		if (!protector.TryOpen(channel, packet, _plaintext, out var plaintextWritten))
		{
			// forged, replayed past the window, or addressed to another session: nothing to answer
			Interlocked.Increment(ref _rejected);
			return;
		}

		// The host counts as authenticated from the first packet that opens correctly.
		_hostAuthenticated = true;

		var plaintext = _plaintext.AsSpan(0, plaintextWritten);
		if (channel == 2)
		{
			ProcessMedia(plaintext, arrivalMicros);
		}
		else if (channel == 3)
		{
			ProcessBulk(plaintext);
		}
		else if (channel == 4)
		{
			TunnelDataHeader header = default;
			ReadOnlySpan<byte> body = default;
			if (TunnelDataHeader.TryRead(plaintext, out header, out body))
			{
				_tunnels.OnData(ref header, body);
			}
			else
			{
				Interlocked.Increment(ref _rejected);
			}
		}
		else if (channel == 5)
		{
			ClipboardDataHeader header = default;
			ReadOnlySpan<byte> body = default;
			// Clipboard data is taken only when the ticket grants clipboard content. Otherwise it
			// is counted as rejected, just like a header that does not parse.
			if ((_limits.Grants & TicketGrants.Clipboard) != 0
			    && ClipboardDataHeader.TryRead(plaintext, out header, out body))
			{
				_clipboard.OnData(ref header, body);
			}
			else
			{
				Interlocked.Increment(ref _rejected);
			}
		}
		else if (SessionMessageCodec.TryRead(plaintext, out var message))
		{
			// A message is dispatched only if it arrived on the channel its type belongs to. A
			// device or print message on the wrong channel is counted as malformed, and any other
			// mismatch is dropped silently.
			if (SessionChannels.For(message.Type) == channel)
			{
				Dispatch(message);
			}
			else if (message is DeviceOfferMessage or DeviceAnswerMessage or DeviceCloseMessage
			         or DeviceOccupantCloseMessage or DeviceOccupantResultMessage
			         or DeviceDemandMessage or PrintJobBeginMessage or PrintJobEndMessage
			         or PrintJobResultMessage)
			{
				Interlocked.Increment(ref _deviceCounters.MalformedDeviceMessages);
			}
		}
		else if ((SessionMessageType)plaintext[0] is SessionMessageType.PrintJobData or SessionMessageType.PrintJobEnd)
		{
			Interlocked.Increment(ref _deviceCounters.MalformedDeviceMessages);
		}
	}
}
