/*
 * Caches the host configuration and reloads it at most once per ConfigRefresh, so every caller
 * within that window gets the same snapshot. The lock makes concurrent callers share one reload. A
 * missing file or a failed load clears the snapshot to null, which callers read as not enrolled
 * until the next reload.
 */
using Galnevia.Host.Runtime;

namespace Galnevia.Host.Service.Diagnostics;

/// <summary>
/// Re-reads the host's configuration at a bounded rate and remembers the newest
/// snapshot. Reading the Data Protection blob on every diagnostic poll is both
/// wasteful and an avoidable DPAPI service dependency; a minute matches the
/// documented re-enrollment notice period.
/// </summary>
internal sealed class HostConfigReader
{
    private readonly string _dataDirectory;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    private HostConfig? _config;
    /// <summary>
    /// MinValue forces a load on first access.
    /// </summary>
    private DateTimeOffset _readAt = DateTimeOffset.MinValue;

    public HostConfigReader(string dataDirectory, TimeProvider clock)
    {
        _dataDirectory = dataDirectory;
        _clock = clock;
    }

    public HostConfig? Current
    {
        get
        {
            lock (_gate)
            {
                var now = _clock.GetUtcNow();
                if (now - _readAt < HostDiagnostics.ConfigRefresh)
                    return _config;
                // Stamped before loading, so a failed load also waits a full minute before the
                // next try.
                _readAt = now;
                try
                {
                    _config = HostConfig.Exists(_dataDirectory) ? HostConfig.Load(_dataDirectory) : null;
                }
                catch (Exception error) when (error is HostConfigException or IOException or UnauthorizedAccessException)
                {
                    _config = null;
                }
                return _config;
            }
        }
    }
}
