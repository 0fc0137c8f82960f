/*
 * A 32-bit set of link capabilities that uses bits 0 to 4, so all five together make 0x1F.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum LinkFeatures : uint
{
    None = 0b0000_0000_0000_0000_0000_0000_0000_0000,

    Tunnels = 0b0000_0000_0000_0000_0000_0000_0001,

    SshOfThisPc = 0b0000_0000_0000_0000_0000_0000_0010,

    TunnelsToAddresses = 0b0000_0000_0000_0000_0000_0000_0100,

    SshKeys = 0b0000_0000_0000_0000_0000_0000_1000,

    Trust = 0b0000_0000_0000_0000_0000_0001_0000,
}
