/*
 * Packs a stage, a hold and a flag into one byte and parses it back. The constructor and TryParse
 * enforce the same limits, stage at most 5 and hold at most 2, so any parsed value can be rebuilt
 * and repacked unchanged.
 */
namespace Galnevia.Protocol.Session;

/// <summary>The packed per-frame "why this rate" byte: bits 0–2
/// <see cref="SlowStage"/>, bits 3–4 <see cref="RateHold"/>, bit 5 the software cap, bits
/// 6–7 zero. Unknown bits and values are rejected.</summary>
public readonly record struct RateReason
{
    public static RateReason None => default;

    public RateReason(SlowStage stage, RateHold held, bool softwareCap)
    {
        if ((byte)stage > 5)
        {
            throw new ArgumentOutOfRangeException(nameof(stage));
        }

        if ((byte)held > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(held));
        }

        Stage = stage;
        Held = held;
        SoftwareCap = softwareCap;
    }

    public SlowStage Stage { get; }
    public RateHold Held { get; }
    public bool SoftwareCap { get; }

    /// <summary>The packed byte.</summary>
    public byte Value => (byte)((byte)Stage | ((byte)Held << 3) | (SoftwareCap ? 0b100000 : 0));

    /// <summary>Parses a packed byte, rejecting unknown bits and values; on failure
    /// <paramref name="reason"/> is <see cref="None"/>.</summary>
    public static bool TryParse(byte value, out RateReason reason)
    {
        reason = default;
        var stage = (SlowStage)(value & 0b111);
        var held = (RateHold)((value >> 3) & 0b11);
        // Stage values 6 and 7, hold value 3 and any set bit 6 or 7 fail. Bit 5 is the only other
        // bit, so it alone carries the flag.
        if ((value & 0b1100_0000) != 0 || (byte)stage > 5 || (byte)held > 2)
        {
            return false;
        }

        reason = new(stage, held, (value & 0b10_0000) != 0);
        return true;
    }
}
