namespace Galnevia.Client.Core.Devices;

/// <summary>
/// Whether this device is being asked for, and (when it is) by whom.
/// </summary>
public sealed record DeviceDemand(bool Wanted, string By)
{
	/// <summary>Not wanted, and no one asking. What every device starts out believing.</summary>
	public static DeviceDemand None { get; } = new(false, string.Empty);
}
