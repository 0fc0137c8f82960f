/*
 * Holds the settings an encoder is built from as an immutable record and checks them against fixed
 * ranges. A caller fills it with an object initializer or a with expression and then calls
 * Validate. Nothing here calls Validate on its own, so an instance that has not been validated can
 * hold any values. Scales and IsAutomatic are worked out from the stored values on every read, and
 * they assume the pairing rules that Validate enforces.
 */
namespace Galnevia.Media;

/// <summary>
/// Settings for a video encoder.
///
/// Width, Height and Fps are the format of the frames the encoder is handed. The rest are what can be asked of the
/// codec: rate control, the QP floor, the buffer size, slices per frame, threads and intra refresh.
/// </summary>
public sealed record VideoEncoderOptions(int Width, int Height, int Fps = 60, int BitrateKbps = 8000,
    string? PreferredEncoder = null)
{
    /// <summary>
    /// These bounds apply to Width, Height and, when set, SourceWidth and SourceHeight. They are
    /// tighter than the 16384 that VideoFrame accepts, so a frame that VideoFrame allows can still
    /// be too large for these options.
    /// </summary>
    public const int MinDimension = 16;
    public const int MaxDimension = 8192;

    /// <summary>
    /// Each positional property is declared again with init and takes the parameter as its
    /// initializer. This keeps the constructor signature and still lets with expressions change the
    /// value. Validate reads these properties, not the parameters.
    /// </summary>
    public int Width { get; init; } = Width;
    public int Height { get; init; } = Height;
    public int Fps { get; init; } = Fps;
    public int BitrateKbps { get; init; } = BitrateKbps;

    /// <summary>Name of the encoder to use (for example "h264_nvenc"); empty or "auto" lets the encoder be chosen automatically.</summary>
    public string? PreferredEncoder { get; init; } = PreferredEncoder;

    /// <summary>
    /// The Direct3D 11 device that the caller's on-card frames belong to, when there is one; zero otherwise.
    /// </summary>
    public IntPtr Direct3D11Device { get; init; }

    /// <summary>
    /// The vendor ID of the graphics card the encoder should use, 0 when not specified.
    /// </summary>
    public uint CardVendorId { get; init; }

    /// <summary>How the encoder apportions bits; Auto keeps the encoder's default.</summary>
    public VideoRateControl RateControl { get; init; } = VideoRateControl.Auto;

    /// <summary>Lowest QP the encoder may use, 0 for the encoder's own floor.</summary>
    public int MinQuantizer { get; init; }

    /// <summary>
    /// Rate-control buffer in kilobits; 0 for the encoder's own default.
    /// </summary>
    public int BufferKbits { get; init; }

    /// <summary>Largest allowed value of <see cref="Slices"/>.</summary>
    public const int MaxSlices = 32;

    /// <summary>
    /// Slices a frame is split into, up to <see cref="MaxSlices"/>; 0 for the encoder's own choice.
    /// </summary>
    public int Slices { get; init; }

    /// <summary>
    /// Threads the software encoder may use, 0 for its default, otherwise 1 to 8.
    /// </summary>
    public int SoftwareThreads { get; init; }

    /// <summary>
    /// How the software encoder is reconfigured.
    /// </summary>
    public SoftwareEncoderReconfiguration SoftwareReconfiguration { get; init; }

    /// <summary>Largest allowed value of <see cref="IntraRefreshPeriod"/>.</summary>
    public const int MaxIntraRefreshPeriod = 65535;

    /// <summary>
    /// Intra refresh period in pictures, 0 for none.
    /// </summary>
    public int IntraRefreshPeriod { get; init; }

    /// <summary>
    /// How much encoding time is traded for stream size, on the encoder's own scale; 0 for its default.
    /// </summary>
    public int Speed { get; init; }

    /// <summary>
    /// Dimensions the frames are when they come from the camera, when different from Width and Height; the frames are
    /// scaled to those at encoding. 0 for the frames already being at Width and Height.
    /// </summary>
    public int SourceWidth { get; init; }
    /// <summary>
    /// Must be zero together with SourceWidth or set together with it, as Validate requires.
    /// </summary>
    public int SourceHeight { get; init; }

    /// <summary>
    /// These are the bounds Validate checks against. MaxQuantizer also caps MinQuantizer, so
    /// MinQuantizer is accepted from 0 to 51.
    /// </summary>
    public const int MinBitrateKbps = 100;
    public const int MaxBitrateKbps = 1_000_000;
    public const int MaxFps = 1000;
    public const int MaxQuantizer = 51;

    /// <summary>Throws ArgumentOutOfRangeException when a value is out of its allowed range.</summary>
    public void Validate()
    {
        // The checks run in declaration order, and the first failure throws with the offending
        // property's name and value. A Width of 0 stops here even if later values are also out of
        // range.
        if (Width is < MinDimension or > MaxDimension)
            throw new ArgumentOutOfRangeException(nameof(Width), Width, $"Width must be {MinDimension}..{MaxDimension}.");
        if (Height is < MinDimension or > MaxDimension)
            throw new ArgumentOutOfRangeException(nameof(Height), Height, $"Height must be {MinDimension}..{MaxDimension}.");
        if (Fps is < 1 or > MaxFps)
            throw new ArgumentOutOfRangeException(nameof(Fps), Fps, $"Fps must be 1..{MaxFps}.");
        if (BitrateKbps is < MinBitrateKbps or > MaxBitrateKbps)
            throw new ArgumentOutOfRangeException(nameof(BitrateKbps), BitrateKbps,
                $"BitrateKbps must be {MinBitrateKbps}..{MaxBitrateKbps}.");
        // Enum.IsDefined rejects an integer cast to VideoRateControl that matches no declared
        // member.
        if (!Enum.IsDefined(RateControl))
            throw new ArgumentOutOfRangeException(nameof(RateControl), RateControl, "Unknown rate control.");
        if (MinQuantizer is < 0 or > MaxQuantizer)
            throw new ArgumentOutOfRangeException(nameof(MinQuantizer), MinQuantizer,
                $"MinQuantizer must be 0..{MaxQuantizer}.");
        if (BufferKbits < 0)
            throw new ArgumentOutOfRangeException(nameof(BufferKbits), BufferKbits, "BufferKbits must not be negative.");
        // Unlike the other caps, the thread limit of 8 is written inline and has no named
        // constant.
        if (SoftwareThreads is < 0 or > 8)
            throw new ArgumentOutOfRangeException(nameof(SoftwareThreads), SoftwareThreads, "SoftwareThreads must be 0..8.");
        if (Slices is < 0 or > MaxSlices)
            throw new ArgumentOutOfRangeException(nameof(Slices), Slices, $"Slices must be 0..{MaxSlices}.");
        if (IntraRefreshPeriod is < 0 or > MaxIntraRefreshPeriod)
            throw new ArgumentOutOfRangeException(nameof(IntraRefreshPeriod), IntraRefreshPeriod,
                $"IntraRefreshPeriod must be 0..{MaxIntraRefreshPeriod}.");
        // Speed has only a lower bound here, so any positive value passes and its meaning is left
        // to the encoder.
        if (Speed < 0)
            throw new ArgumentOutOfRangeException(nameof(Speed), Speed, "Speed must not be negative.");
        // Rejects setting only one source dimension. The two zero tests differ exactly when one
        // value is 0 and the other is not, for example SourceWidth 1920 with SourceHeight 0.
        // Scales tests only SourceWidth for zero and relies on this pairing.
        if ((SourceWidth == 0) != (SourceHeight == 0))
            throw new ArgumentOutOfRangeException(nameof(SourceWidth), SourceWidth,
                "SourceWidth and SourceHeight are set together or not at all.");
        // The zero case is skipped so that 0, which means no source size, is not caught by the
        // MinDimension floor.
        if (SourceWidth != 0 && (SourceWidth is < MinDimension or > MaxDimension))
            throw new ArgumentOutOfRangeException(nameof(SourceWidth), SourceWidth,
                $"SourceWidth must be {MinDimension}..{MaxDimension}.");
        if (SourceHeight != 0 && (SourceHeight is < MinDimension or > MaxDimension))
            throw new ArgumentOutOfRangeException(nameof(SourceHeight), SourceHeight,
                $"SourceHeight must be {MinDimension}..{MaxDimension}.");
    }

    /// <summary>Whether the frames are to be scaled to Width and Height, from SourceWidth and SourceHeight.</summary>
    public bool Scales => SourceWidth != 0 && (SourceWidth != Width || SourceHeight != Height);

    /// <summary>True when the encoder is chosen automatically (no preference given, or "auto").</summary>
    public bool IsAutomatic =>
        string.IsNullOrWhiteSpace(PreferredEncoder) || string.Equals(PreferredEncoder, "auto", StringComparison.OrdinalIgnoreCase);
}
