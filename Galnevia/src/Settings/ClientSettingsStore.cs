/*
 * Loads the settings file. A file held by another writer for a moment is read again until
 * ReadRetryTime has passed; a file that stays unreadable, or whose content is not settings,
 * gives the defaults marked LoadFailed, which TrySave then never writes over.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Galnevia.Client.Settings;

internal sealed partial class ClientSettingsStore
{
    /// <summary>How long to wait between two tries of a file that is in use.</summary>
    private static readonly TimeSpan ReadRetryPause = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// The settings in the file, the defaults when there is none, or the defaults marked
    /// <see cref="ClientSettings.LoadFailed"/> when it cannot be read.
    /// </summary>
    public ClientSettings Load()
    {
        var started = Stopwatch.GetTimestamp();
        while (true)
        {
            try
            {
                return Read();
            }
            catch (IOException) when (Stopwatch.GetElapsedTime(started) < ReadRetryTime)
            {
                // Another process is writing or holding the file: it is read again shortly.
                Thread.Sleep(ReadRetryPause);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                return new ClientSettings { LoadFailed = true };
            }
        }
    }
}
