/*
 * Adapts report sending to credentials that can change. Each send reads the current server, device
 * id and secret, and keeps one HttpReportTransport per server URL, disposing the old one and
 * building a new one when the URL changes. Credentials are not fixed into the transport: its
 * credential callback calls read again, so a new device id or secret takes effect without a
 * rebuild. With no configuration, both sends answer Unauthorized and make no network call.
 */
using Galnevia.Diagnostics;

namespace Galnevia.Host.Service.Diagnostics;

/// <summary>
/// A transport that fetches the host's current ingest URL and device secret
/// on every send (so re-enrollment is picked up) and hands the call to an
/// <see cref="HttpReportTransport"/> built for that pair.
/// </summary>
internal sealed class LazyReportTransport : IReportTransport, IDisposable
{
    private readonly Func<(Uri Server, string DeviceId, string DeviceSecret)?> _read;
    private HttpReportTransport? _transport;
    private Uri? _server;
    private readonly object _gate = new();

    public LazyReportTransport(Func<(Uri Server, string DeviceId, string DeviceSecret)?> read)
    {
        _read = read;
    }

    public Task<ReportSendResult> SendAsync(Galnevia.Protocol.Reports.ReportEnvelope envelope, CancellationToken cancellationToken)
    {
        var transport = Current();
        return transport is null ? Task.FromResult(ReportSendResult.Unauthorized) : transport.SendAsync(envelope, cancellationToken);
    }

    public Task<ReportSendResult> SendFileAsync(string reportId, Stream file, string fileName, CancellationToken cancellationToken)
    {
        var transport = Current();
        return transport is null ? Task.FromResult(ReportSendResult.Unauthorized) : transport.SendFileAsync(reportId, file, fileName, cancellationToken);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _transport?.Dispose();
            _transport = null;
        }
    }

    private HttpReportTransport? Current()
    {
        // Read outside the lock, so a slow configuration read does not block Dispose.
        var pair = _read();
        lock (_gate)
        {
            if (pair is null)
                return null;
            // Uri's != compares by value, so only a real change of server rebuilds; a changed id
            // or secret alone keeps the transport.
            if (_transport is null || _server != pair.Value.Server)
            {
                _transport?.Dispose();
                _server = pair.Value.Server;
                _transport = new HttpReportTransport(
                    pair.Value.Server,
                    ReportCredentials.Device(() => _read() is var c && c.HasValue ? (c.Value.DeviceId, c.Value.DeviceSecret) : null),
                    handler: null);
            }
            return _transport;
        }
    }
}
