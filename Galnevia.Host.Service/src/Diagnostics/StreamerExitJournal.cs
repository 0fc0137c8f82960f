/*
 * Keeps the receipt of each abnormal streamer exit on disk from the moment it is observed until it
 * is classified: an expected exit drops the receipt, an unexpected one is handed to the reporter
 * and dropped once the reporter has taken care of it. Receipts that a crash of the service left
 * behind are handed over again by Recover at the next start, so no unexpected exit goes unreported.
 */
using System.Text.Json;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Diagnostics;

/// <summary>A folder of pending streamer exit receipts, one JSON file per exit.</summary>
internal sealed class StreamerExitJournal
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _folder;
    private readonly Func<StreamerExitReceipt, bool> _report;
    private readonly object _gate = new();

    /// <param name="folder">Where the receipts are kept.</param>
    /// <param name="report">Reports an unexpected exit; true when the receipt is taken care of and may go.</param>
    public StreamerExitJournal(string folder, Func<StreamerExitReceipt, bool> report)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        ArgumentNullException.ThrowIfNull(report);
        _folder = folder;
        _report = report;
    }

    /// <summary>A receipt left on disk could not be handed over; its file stays for the next start.</summary>
    public event Action<string, Exception>? RecoveryFailed;

    /// <summary>Keeps the receipt of an exit that was just observed.</summary>
    public void Observed(StreamerExitReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        lock (_gate)
        {
            Directory.CreateDirectory(_folder);
            var path = PathOf(receipt.Id);
            var temporary = path + ".tmp";
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(receipt, Json));
            File.Move(temporary, path, overwrite: true);
        }
    }

    /// <summary>The exit was one that was asked for: its receipt goes unreported.</summary>
    public void Expected(StreamerExitReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        Forget(receipt.Id);
    }

    /// <summary>The exit was not asked for: it is reported, and its receipt goes once the report took it.</summary>
    public void Unexpected(StreamerExitReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        if (_report(receipt))
        {
            Forget(receipt.Id);
        }
    }

    /// <summary>Hands over every receipt that an earlier run left, oldest first.</summary>
    public void Recover()
    {
        if (!Directory.Exists(_folder))
        {
            return;
        }

        foreach (var file in new DirectoryInfo(_folder).GetFiles("*.json").OrderBy(file => file.LastWriteTimeUtc))
        {
            try
            {
                var receipt = JsonSerializer.Deserialize<StreamerExitReceipt>(File.ReadAllBytes(file.FullName), Json)
                    ?? throw new JsonException("The receipt is empty.");
                if (_report(receipt))
                {
                    lock (_gate)
                    {
                        file.Delete();
                    }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                RecoveryFailed?.Invoke(file.FullName, error);
            }
        }
    }

    private void Forget(Guid id)
    {
        lock (_gate)
        {
            try
            {
                File.Delete(PathOf(id));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Left for Recover: reporting a receipt twice is better than losing one.
            }
        }
    }

    private string PathOf(Guid id) => Path.Combine(_folder, id.ToString("N") + ".json");
}
