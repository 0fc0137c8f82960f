/*
 * Supplies a frame sink that drops every frame it receives.
 */
using Galnevia.Client.Core;

namespace Galnevia.Client.Sessions;

internal sealed partial class SshTunnelController : IAsyncDisposable
{
    /// <summary>A frame sink that discards every frame.</summary>
    internal sealed class NullSink : IFrameSink
    {
        public void OnFrame(in RemoteFrame frame)
        {
            // Discard.
        }
    }
}
