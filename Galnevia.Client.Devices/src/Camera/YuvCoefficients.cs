/*
 * The YUV to RGB factors of one colour space in 16.16 fixed point, as PixelConversion.Store2 and
 * Store apply them: R = L + RedV*V, G = L - GreenU*U - GreenV*V, B = L + BlueU*U, with
 * L = (Y - LumaOffset) * LumaScale and U, V centred on zero. Video range stretches luma by
 * 255/219 and chroma by 255/224; full range leaves both as they are.
 */
namespace Galnevia.Client.Devices.Camera;

/// <summary>The factors that turn one colour space's YUV into RGB, scaled by 65536.</summary>
internal readonly struct YuvCoefficients
{
    /// <summary>One in 16.16 fixed point.</summary>
    private const double One = 1 << 16;

    /// <summary>Works out the factors of <paramref name="space"/>.</summary>
    public YuvCoefficients(YuvColorSpace space)
    {
        // The luma weights of red and blue; green takes what is left.
        (double kr, double kb) = space.Matrix switch
        {
            YuvMatrix.Bt709 => (0.2126, 0.0722),
            YuvMatrix.Smpte240M => (0.212, 0.087),
            YuvMatrix.Bt2020 => (0.2627, 0.0593),
            _ => (0.299, 0.114),
        };
        double kg = 1 - kr - kb;

        double lumaScale = space.FullRange ? 1 : 255.0 / 219;
        double chromaScale = space.FullRange ? 1 : 255.0 / 224;

        LumaOffset = space.FullRange ? 0 : 16;
        LumaScale = (int)Math.Round(lumaScale * One);
        RedV = (int)Math.Round(2 * (1 - kr) * chromaScale * One);
        BlueU = (int)Math.Round(2 * (1 - kb) * chromaScale * One);
        GreenU = (int)Math.Round(2 * kb * (1 - kb) / kg * chromaScale * One);
        GreenV = (int)Math.Round(2 * kr * (1 - kr) / kg * chromaScale * One);
    }

    /// <summary>The luma of black: 16 in the video range, 0 in the full range.</summary>
    public int LumaOffset { get; }

    /// <summary>What one step of luma above <see cref="LumaOffset"/> is worth.</summary>
    public int LumaScale { get; }

    /// <summary>What one step of blue chroma adds to blue.</summary>
    public int BlueU { get; }

    /// <summary>What one step of blue chroma takes from green.</summary>
    public int GreenU { get; }

    /// <summary>What one step of red chroma takes from green.</summary>
    public int GreenV { get; }

    /// <summary>What one step of red chroma adds to red.</summary>
    public int RedV { get; }
}
