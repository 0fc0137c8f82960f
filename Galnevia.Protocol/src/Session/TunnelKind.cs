/*
 * One-byte tunnel kind; SshOfThisPc, 0, is the default.
 */
namespace Galnevia.Protocol.Session;

public enum TunnelKind : byte
{
    SshOfThisPc = 0,

    Address = 1,
}
