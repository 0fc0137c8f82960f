/*
 * Asks the host for SSH access for a user and key, within the rights of the session ticket. The
 * ticket check comes first. A semaphore then admits one request at a time, stores its pending
 * answer and sends the control message. The wait is bounded by the link timeout. A silent host, a
 * refusal and an unreadable parameter block all become an SshAccessResult, while null arguments
 * and cancellation surface as exceptions.
 */
using Galnevia.Audio;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Crypto;
using Galnevia.Crypto.Tickets;
using Galnevia.Media;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Galnevia.Transport;
using Galnevia.Transport.Clipboard;
using Galnevia.Transport.Tunnels;
using Galnevia.Transport.Video;

namespace Galnevia.Client.Core;

public sealed partial class RemoteSession : IAsyncDisposable, IDeviceSession, ITunnelPort, IClipboardPort, IClipboardSession
{
	private enum IncomingKind : byte
	{
		Packet,
		Disconnected,
		Tick
	}

	internal enum KeyframeWait
	{
		None,
		Network,
		Decoder
	}

	/// <summary>
	/// The SSH tunnel the client can hold towards the host, asked for over the control channel
	/// and drawn with the ticket of the session, checked again on the host. The parameters are
	/// the host's (<see cref="SshAccessParameters"/>).
	/// </summary>
	/// <remarks>
	/// Only one request can be pending at a time: the answer does not name the user, so a
	/// second one at once would answer for the first (<see cref="_sshAccessGate"/>). The ticket
	/// needs the bit of the service; on a denial the session is not touched.
	/// </remarks>
	public async Task<SshAccessResult> ConnectSshAccess(
		string user,
		string publicKey,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(user);
		ArgumentNullException.ThrowIfNull(publicKey);

		// A denial returns before the gate is taken and sends nothing.
		if (!Granted(TicketGrants.Tunnels, "SSH access"))
		{
			return new SshAccessResult(TunnelOpenStatus.Refused, PlanReason);
		}

		// If this wait is cancelled, the gate was never entered, so the finally block that
		// releases it is never reached.
		await _sshAccessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// Continuations run asynchronously, so completing the answer does not run the rest of
			// this method inline. The source is stored before the send so that an answer finds it.
			var answer = new TaskCompletionSource<TunnelOpenedMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
			_sshAccess = answer;
			if (!SendControl(new SshAccessMessage(user, publicKey)))
			{
				return new SshAccessResult(TunnelOpenStatus.Refused, "the connection could not take the request");
			}

			TunnelOpenedMessage opened;
			try
			{
				// Cancellation is not caught here: it propagates after both finally blocks have
				// cleared the request and released the gate.
				opened = await answer.Task.WaitAsync(_options.LinkTimeout, cancellationToken).ConfigureAwait(false);
			}
			catch (TimeoutException)
			{
				// A timeout is read as a host without the service; a LinkTimeout of 10 s gives "no
				// answer within 10 s".
				return new SshAccessResult(
					TunnelOpenStatus.Unsupported,
					$"no answer within {_options.LinkTimeout.TotalSeconds:0} s: the host knows no SSH access");
			}
			finally
			{
				_sshAccess = null;
			}

			if (opened.Status != TunnelOpenStatus.Open)
			{
				return new SshAccessResult(opened.Status, opened.Text);
			}

			// Even with an Opened status, the result is BadRequest when the parameter block cannot
			// be read.
			var offered = SshAccessParameters.TryRead(opened.Parameters.Span, out var parameters);
			return offered
				? new SshAccessResult(TunnelOpenStatus.Open, opened.Text, parameters)
				: new SshAccessResult(TunnelOpenStatus.Malformed, "the host answered with a block that cannot be read");
		}
		finally
		{
			_sshAccessGate.Release();
		}
	}
}
