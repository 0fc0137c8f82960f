/*
 * Byte limits for tunnels; the 262,144-byte window holds exactly sixteen chunks of 16,384 bytes.
 */
namespace Galnevia.Protocol.Session;

public static class TunnelLimits
{
    /// <summary>256 KiB.</summary>
    public const int WindowBytes = 256 * 1024;

    public const int MaxChunkBytes = 16_384;

    public const int MaxParamsBytes = 2_048;

    public const int MaxHostBytes = 256;

    public const int MaxPublicKeyBytes = 1_024;
}
