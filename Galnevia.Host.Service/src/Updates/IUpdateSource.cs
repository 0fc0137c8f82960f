using Galnevia.Protocol.Rest;

namespace Galnevia.Host.Service.Updates;

/// <summary>
/// The two calls an update needs from the server: what is the newest build on a
/// channel, and the download of it.
/// </summary>
public interface IUpdateSource
{
    /// <summary>The newest published version for the channel, or null.</summary>
    Task<UpdateInfo?> GetLatestAsync(Uri server, string channel, CancellationToken cancellationToken);

    /// <summary>
    /// Downloads the installer to <paramref name="targetPath"/>.
    /// </summary>
    Task DownloadAsync(Uri server, string channel, UpdateInfo info, string targetPath,
        CancellationToken cancellationToken);
}
