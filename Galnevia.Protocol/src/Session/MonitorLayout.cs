/*
 * Describes the monitors a session asks for, the ones the host started, and each monitor's DPI
 * scale, and gives every record a fixed size on the wire. MonitorScale snaps a percentage to the
 * offered steps and reports the first reason a list of scales is invalid. MonitorLayout checks a
 * copied array with Validate, then throws from its constructor or returns false from TryCreate,
 * and it never changes the array afterwards. Equality and hashing walk the panes in order, so the
 * same panes in a different order form a different layout.
 */
using System.Diagnostics.CodeAnalysis;

namespace Galnevia.Protocol.Session;

/// <summary>One monitor a session asks for: its id, size, refresh rate, position, and whether it is primary.</summary>
public readonly record struct MonitorDescriptor(
    byte Id,
    ushort Width,
    ushort Height,
    ushort RefreshHz,
    int X,
    int Y,
    bool Primary)
{
    /// <summary>The size of one record on the wire.</summary>
    public const int EncodedSize = 16;
}

/// <summary>One monitor the host started, with its size.</summary>
public readonly record struct StartedMonitor(byte Id, ushort Width, ushort Height)
{
    /// <summary>The size of one record on the wire.</summary>
    public const int EncodedSize = 5;
}

/// <summary>One monitor's DPI scale as a percentage of its 96-DPI baseline.</summary>
public readonly record struct MonitorScale(byte Id, ushort Percent)
{
    /// <summary>The size of one record on the wire.</summary>
    public const int EncodedSize = 3;

    /// <summary>The smallest and largest scale a session accepts, in percent.</summary>
    public const int MinPercent = 100, MaxPercent = 500;

    /// <summary>The scales offered, in percent.</summary>
    public static IReadOnlyList<int> Steps { get; } =
        [100, 125, 150, 175, 200, 225, 250, 300, 350, 400, 450, 500];

    /// <summary>The offered scale nearest a percentage.</summary>
    public static int Nearest(double percent)
    {
        // The search starts from the first step and replaces it only on a strictly smaller
        // distance, so a tie keeps the lower step: 112.5 returns 100 and 137.5 returns 125. NaN
        // makes every comparison false, so it returns 100.
        var nearest = Steps[0];
        foreach (var step in Steps)
        {
            if (Math.Abs(step - percent) < Math.Abs(nearest - percent))
            {
                nearest = step;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Why a set of scales cannot be honoured, or null — distinct monitors,
    /// one to 16 of them, each in range.
    /// </summary>
    public static string? Error(IReadOnlyList<MonitorScale> scales)
    {
        if (scales is null)
        {
            return "The list of scales is missing.";
        }

        if (scales.Count is < 1 or > MonitorLayout.MaxMonitors)
        {
            return $"A session has 1 to {MonitorLayout.MaxMonitors} monitors.";
        }

        // Each entry is range-checked and then compared with every earlier entry, so the first
        // out-of-range or repeated entry in list order picks the message. With at most 16 entries,
        // the pairwise scan stays small.
        for (var i = 0; i < scales.Count; i++)
        {
            if (scales[i].Percent is < MinPercent or > MaxPercent)
            {
                return $"A scale is {MinPercent} to {MaxPercent} percent.";
            }

            for (var previous = 0; previous < i; previous++)
            {
                if (scales[previous].Id == scales[i].Id)
                {
                    return "Monitor ids must be distinct.";
                }
            }
        }

        return null;
    }
}

/// <summary>The one-to-16 panes a session asks for. Value equality, as records compare.</summary>
public sealed partial class MonitorLayout : IEquatable<MonitorLayout>
{
    /// <summary>The most monitors one session asks for.</summary>
    public const int MaxMonitors = 16;

    private readonly MonitorDescriptor[] _monitors;

    /// <summary>Asks for the panes given.</summary>
    /// <exception cref="ArgumentException">
    /// When the panes do not form a valid layout.
    /// </exception>
    public MonitorLayout(IEnumerable<MonitorDescriptor> monitors)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        // ToArray makes a copy, so later changes to the caller's collection cannot alter a layout
        // that has been validated.
        _monitors = monitors.ToArray();
        if (Validate(_monitors) is { } problem)
        {
            throw new ArgumentException(problem, nameof(monitors));
        }
    }

    /// <summary>
    /// Stores the array without copying it, and TryCreate passes only an array it has just copied
    /// and validated.
    /// </summary>
    private MonitorLayout(MonitorDescriptor[] monitors) => _monitors = monitors;

    /// <summary>The panes, in the order given.</summary>
    public IReadOnlyList<MonitorDescriptor> Monitors => _monitors;

    /// <summary>How many panes the session has.</summary>
    public int Count => _monitors.Length;

    /// <summary>The primary pane.</summary>
    public MonitorDescriptor Primary => _monitors.First(m => m.Primary);

    /// <summary>Accepts the panes, or reports they cannot be one layout.</summary>
    public static bool TryCreate(
        IEnumerable<MonitorDescriptor> monitors,
        [NotNullWhen(true)] out MonitorLayout? layout)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        var candidate = monitors.ToArray();
        // Validating before constructing means an invalid layout never exists, and the private
        // constructor avoids a second copy and a second check.
        layout = Validate(candidate) is null ? new MonitorLayout(candidate) : null;
        return layout is not null;
    }

    /// <summary>
    /// Compares the panes pairwise in order using the record struct's field-by-field equality, so
    /// all seven fields of every pane must match.
    /// </summary>
    public bool Equals(MonitorLayout? other) =>
        other is not null && _monitors.AsSpan().SequenceEqual(other._monitors);

    /// <inheritdoc/>
    public override bool Equals(object? obj) => Equals(obj as MonitorLayout);

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        // Adds the panes in order, so layouts that Equals treats as equal, which must match in
        // order, also hash alike.
        foreach (var monitor in _monitors)
        {
            hash.Add(monitor);
        }

        return hash.ToHashCode();
    }
}
