using System.Numerics;

namespace Galnevia.Tests.Media;

/// <summary>Hand-made H.264 NAL units for the media tests.</summary>
internal static class AnnexB
{
    public static readonly byte[] Pps = [0x68, 0xCE, 0x38, 0x80];
    public static readonly byte[] IdrSlice = [0x65, 0x88, 0x84, 0x21];
    public static readonly byte[] DeltaSlice = [0x41, 0x9A, 0x02, 0x11];

    /// <summary>A Baseline sequence parameter set announcing the given macroblock size and bottom crop, escaped.</summary>
    public static byte[] Sps(int mbWidth, int mbHeight, int cropBottom)
    {
        var bits = new List<int>();
        void U(int value, int count)
        {
            for (var i = count - 1; i >= 0; i--) bits.Add(value >> i & 1);
        }
        void Ue(int value)
        {
            var n = 32 - BitOperations.LeadingZeroCount((uint)value + 1);
            U(0, n - 1);
            U(value + 1, n);
        }
        U(66, 8); U(0, 8); U(40, 8); Ue(0);     // profile, constraints, level, id
        Ue(0); Ue(2); Ue(1); U(0, 1);           // frame num, POC type 2, one reference, no gaps
        Ue(mbWidth - 1); Ue(mbHeight - 1); U(1, 1); U(1, 1);
        U(1, 1); Ue(0); Ue(0); Ue(0); Ue(cropBottom);
        U(0, 1); U(1, 1);                       // no VUI, stop bit
        while (bits.Count % 8 != 0) bits.Add(0);

        var escaped = new List<byte> { 0x67 };
        var zeros = 0;
        for (var i = 0; i < bits.Count; i += 8)
        {
            var value = (byte)bits.Skip(i).Take(8).Aggregate(0, (a, b) => a << 1 | b);
            if (zeros >= 2 && value <= 3) { escaped.Add(3); zeros = 0; }
            escaped.Add(value);
            zeros = value == 0 ? zeros + 1 : 0;
        }
        return [.. escaped];
    }

    /// <summary>The units joined behind four-byte start codes.</summary>
    public static byte[] Unit(params byte[][] nals) =>
        [.. nals.SelectMany(n => new byte[] { 0, 0, 0, 1 }.Concat(n))];
}
