/*
 * Describes one display connector with its identifiers, mode and position, and derives its refresh
 * rate and its primary and connected flags from the stored fields.
 */
namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// One target (connector) of one adapter's display topology, as reported by
/// <c>DisplayConfigGetDeviceInfo</c> and matched to its GDI output. The stable
/// per-monitor identity is (<see cref="AdapterLuid"/>, <see cref="TargetId"/>).
/// </summary>
public sealed record DisplayTarget(
    long AdapterLuid,
    uint TargetId,
    uint SourceId,
    bool Active,
    bool Available,
    bool IsVirtual,
    uint OutputTechnology,
    uint ConnectorTechnology,
    string GdiDeviceName,
    string MonitorDevicePath,
    string FriendlyName,
    string AdapterDevicePath,
    int Width,
    int Height,
    uint RefreshNumerator,
    uint RefreshDenominator,
    int X,
    int Y,
    uint Rotation = 1 /* DISPLAYCONFIG_ROTATION_IDENTITY */)
{
    /// <summary>
    /// E.g. 59940/1000 gives 59.94 Hz; a zero denominator gives 0 instead of dividing by zero.
    /// </summary>
    public double RefreshHz => RefreshDenominator == 0 ? 0 : (double)RefreshNumerator / RefreshDenominator;

    /// <summary>
    /// Only an active target at origin (0, 0) counts; an inactive target at (0, 0) does not.
    /// </summary>
    public bool Primary => Active && X == 0 && Y == 0;

    /// <summary>
    /// True when the target is available or a monitor device path is known, even if it is not
    /// available.
    /// </summary>
    public bool Connected => Available || MonitorDevicePath.Length > 0;
}
