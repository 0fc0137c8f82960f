/*
 * Each With or Without call returns a new state with a fresh list and leaves the receiver
 * unchanged. Enabled entries are keyed by EndpointId and default entries by Role, both compared
 * ordinally, so each key appears at most once.
 */
namespace Galnevia.Host.Platform.Audio.Microphone;

public sealed record EnabledEndpointRecord(
    string EndpointId,
    string Kind,
    string Name,
    DateTimeOffset At,
    int ProcessId);

public sealed record DefaultDeviceRecord(
    string Role,
    string? PreviousId,
    string? PreviousName,
    string OurId,
    DateTimeOffset At,
    int ProcessId);

public sealed record MicrophoneJournalState(
    IReadOnlyList<EnabledEndpointRecord> Enabled,
    IReadOnlyList<DefaultDeviceRecord> Defaults)
{
    public static MicrophoneJournalState Empty { get; } = new([], []);

    public bool IsEmpty => Enabled.Count == 0 && Defaults.Count == 0;

    public MicrophoneJournalState WithEnabled(EnabledEndpointRecord record)
    {
        // The old entry is replaced rather than appended, which keeps one entry per endpoint; an
        // endpoint enabled again moves to the end and carries the newer record.
        var list = new List<EnabledEndpointRecord>(
            Enabled.Where(e => !string.Equals(e.EndpointId, record.EndpointId, StringComparison.Ordinal)));
        list.Add(record);
        return this with { Enabled = list };
    }

    public MicrophoneJournalState WithoutEnabled(string endpointId)
    {
        var list = new List<EnabledEndpointRecord>(
            Enabled.Where(e => !string.Equals(e.EndpointId, endpointId, StringComparison.Ordinal)));
        return this with { Enabled = list };
    }

    public MicrophoneJournalState WithDefault(DefaultDeviceRecord record)
    {
        // Preserve original PreviousId/PreviousName when updating an existing slot,
        // so chained SETs don't overwrite the user's true original.
        var existing = Defaults.FirstOrDefault(d =>
            string.Equals(d.Role, record.Role, StringComparison.Ordinal));

        // Example: the user default is A, and setting X records PreviousId A; a later set to Y
        // keeps PreviousId A while OurId becomes Y, so the slot still points back to A.
        var merged = existing is not null
            ? record with { PreviousId = existing.PreviousId, PreviousName = existing.PreviousName }
            : record;

        var list = new List<DefaultDeviceRecord>(
            Defaults.Where(d => !string.Equals(d.Role, record.Role, StringComparison.Ordinal)));
        list.Add(merged);
        return this with { Defaults = list };
    }

    /// <summary>
    /// Removing a role that isn't present changes nothing but still returns a new state.
    /// </summary>
    public MicrophoneJournalState WithoutDefault(string role)
    {
        var list = new List<DefaultDeviceRecord>(
            Defaults.Where(d => !string.Equals(d.Role, role, StringComparison.Ordinal)));
        return this with { Defaults = list };
    }
}
