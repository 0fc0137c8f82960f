/*
 * Builds report envelopes stamped with the process's side, version, install id, platform and
 * optional device id, and hands them to a ReportOutbox. The enabled callback is evaluated on every
 * write, so reporting can be switched on or off while the reporter lives.
 */
using System;
using Galnevia.Protocol.Reports;

namespace Galnevia.Diagnostics;

/// <summary>
/// The one way a process files a report: an envelope stamped with the
/// process's side, version and install, written into the outbox.
///
/// When <see cref="Enabled"/> is false, nothing is written.
/// </summary>
public sealed class Reporter
{
    private readonly ReportOutbox _outbox;
    private readonly TimeProvider _clock;
    private readonly Func<bool> _enabled;

    /// <summary>
    /// Taken from EnvironmentFacts.Platform() at construction unless an initializer sets it.
    /// </summary>
    public string Platform { get; init; } = EnvironmentFacts.Platform();

    public Reporter(ReportOutbox outbox, string side, string version, string installId, Func<bool>? enabled = null, TimeProvider? clock = null)
    {
        _outbox = outbox ?? throw new ArgumentNullException(nameof(outbox));
        ArgumentException.ThrowIfNullOrEmpty(side);
        ArgumentException.ThrowIfNullOrEmpty(version);
        ArgumentException.ThrowIfNullOrEmpty(installId);
        Side = side;
        Version = version;
        InstallId = installId;
        // Without a callback reporting is always on.
        _enabled = enabled ?? (() => true);
        _clock = clock ?? TimeProvider.System;
    }

    public ReportOutbox Outbox => _outbox;
    public string Side { get; }
    public string Version { get; }
    public string InstallId { get; }
    public string? DeviceId { get; set; }
    public bool Enabled => _enabled();

    /// <summary>Lays one report, with an optional <paramref name="attachment"/>,
    /// into the outbox and returns what the outbox returns — null when reporting
    /// is off. The title is scrubbed and cut to 200 characters; the device id
    /// falls back to <see cref="DeviceId"/> and the time to now.</summary>
    public string? Write<T>(string kind, string title, T body, string? sessionId = null, string? signature = null, string? deviceId = null, DateTimeOffset? at = null, string? attachment = null, bool moveAttachment = false) where T : class
    {
        if (!Enabled) return null;
        // A null at uses the clock's current UTC time; a null deviceId falls back to the DeviceId
        // property, which may itself be null.
        var envelope = ReportEnvelope.Create(kind, Side, Version, at ?? _clock.GetUtcNow(), InstallId, Limit(Scrub.Text(title), 200), body, deviceId ?? DeviceId, sessionId, signature, Platform);
        return _outbox.Add(envelope, attachment, moveAttachment);
    }

    /// <summary>
    /// Counts UTF-16 code units, so a 250-character title keeps its first 200.
    /// </summary>
    private static string Limit(string text, int max) => text.Length <= max ? text : text[..max];
}
