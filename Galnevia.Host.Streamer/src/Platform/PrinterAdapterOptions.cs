namespace Galnevia.Host.Streamer.Platform;

/// <summary>Where a print server's documents are kept, how large they can grow and how leftovers are looked at again.</summary>
internal sealed record PrinterAdapterOptions
{
    /// <summary>Where the print server keeps the documents it receives.</summary>
    public required string SpoolDirectory { get; init; }

    /// <summary>The largest document the print server takes.</summary>
    public long MaxDocumentBytes { get; init; } = 256L * 1024 * 1024;

    /// <summary>
    /// How long to wait before looking for leftovers again. <see cref="System.Threading.Timeout.InfiniteTimeSpan"/>
    /// turns looking again off.
    /// </summary>
    public TimeSpan LeftoverRetryInterval { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>The longest wait between removals of leftover print queues.</summary>
    public TimeSpan LeftoverRetryMaxInterval { get; init; } = TimeSpan.FromMinutes(10);
}
