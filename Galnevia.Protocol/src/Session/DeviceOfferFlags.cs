/*
 * One-byte flags of a device offer: bit 0 is OnDemand and bit 1 is ReplayOnly.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum DeviceOfferFlags : byte
{
    None = 0b0000_0000,
    OnDemand = 0b0000_0001,
    ReplayOnly = 0b0000_0010,
}
