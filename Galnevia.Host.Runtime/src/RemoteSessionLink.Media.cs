/*
 * The unreliable media channel of a connection: video chunks and audio packets are sealed one at a
 * time under their own lock, so the protector's sequence on the channel follows the send order,
 * and handed to the socket without a delivery report.
 */
using System.Buffers;
using Galnevia.Crypto;

namespace Galnevia.Host.Runtime;

public sealed partial class RemoteSessionLink
{
    private sealed partial class Connection
    {
        /// <summary>Serialises sealing and sending on the media channel.</summary>
        private readonly Lock _mediaGate = new();

        /// <summary>Sends one media message on the unreliable channel, sealed whole.</summary>
        public bool SendUnreliable(ReadOnlySpan<byte> message)
        {
            PacketProtector? protector = _protector;
            // Refused before the handshake, before the client has sent one valid sealed packet,
            // and once the connection is ending.
            if (protector is null || !_authenticated || IsEnding)
            {
                return false;
            }

            byte[] sealed_ = ArrayPool<byte>.Shared.Rent(message.Length + SealOverhead);
            try
            {
                lock (_mediaGate)
                {
                    if (Volatile.Read(ref _closed) != 0)
                    {
                        return false;
                    }

                    int length = protector.Seal(MediaChannel, message, sealed_);
                    return _socket.Send(MediaChannel, sealed_.AsSpan(0, length));
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or ArgumentException)
            {
                return false;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(sealed_);
            }
        }
    }
}
