namespace Galnevia.Media.Camera;

/// <summary>
/// The v1 geometry of the shared section: the writer and every reader agree on it byte for byte.
/// Every size addition is a new <see cref="ProtocolVersion"/>.
/// </summary>
public static class CameraSectionLayout
{
    /// <summary>The wire's version. The v1 geometry below is this version's closed set of numbers.</summary>
    public const int ProtocolVersion = 1;

    /// <summary><c>"FVCM"</c> read as a little-endian <c>uint32</c>: a corruption check, nothing more.</summary>
    public const uint Magic = 0x4D435646;

    /// <summary>The machine-wide section name.</summary>
    /// <remarks>
    /// A producer appends its own process id to pick its name; see
    /// <see cref="SectionNameOfThisProcess"/>.
    /// </remarks>
    public const string SectionNameGlobal = "Global\\GalneviaVCam.v1.Frames";

    /// <summary>The machine-wide frame event name.</summary>
    public const string EventNameGlobal = "Global\\GalneviaVCam.v1.Frame";

    /// <summary>The per-session section name.</summary>
    public const string SectionNameLocal = "Local\\GalneviaVCam.v1.Frames";

    /// <summary>The per-session event name. See <see cref="SectionNameLocal"/>.</summary>
    public const string EventNameLocal = "Local\\GalneviaVCam.v1.Frame";

    /// <summary>
    /// The section's protected discretionary ACL: full access for SYSTEM and Administrators, read
    /// access for LocalService.
    /// </summary>
    public const string SectionSddl = "D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;GR;;;LS)";

    /// <summary>
    /// The event's protected discretionary ACL: full access for SYSTEM and Administrators,
    /// synchronize for LocalService.
    /// </summary>
    public const string EventSddl = "D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;0x00100000;;;LS)";

    /// <summary>LocalSystem's SID.</summary>
    public const string OwnerSidSystem = "S-1-5-18";

    /// <summary>Built-in Administrators' SID.</summary>
    public const string OwnerSidAdministrators = "S-1-5-32-544";

    // ---------- geometry ----------

    /// <summary>The header's size: everything before the first slot.</summary>
    public const int HeaderBytes = 4096;

    /// <summary>The four magic bytes <c>F V C M</c> at the section's front.</summary>
    public const int OffMagic = 0;

    /// <summary>The <c>uint16</c> protocol version.</summary>
    public const int OffVersion = 4;

    /// <summary>The <c>uint16</c> header size.</summary>
    public const int OffHeaderBytes = 6;

    /// <summary>The <c>uint32</c> canvas count.</summary>
    public const int OffCanvasCount = 8;

    /// <summary>The cadence's fps numerator.</summary>
    public const int OffFpsNum = 12;

    /// <summary>The cadence's fps denominator.</summary>
    public const int OffFpsDen = 16;

    /// <summary>The pixel format; v1 defines only <see cref="PixelFormatNv12"/>.</summary>
    public const int OffPixelFormat = 20;

    /// <summary>The writer's 64-bit session id.</summary>
    public const int OffWriterSessionId = 24;

    /// <summary>The writer's heartbeat QPC stamp.</summary>
    public const int OffHeartbeatQpc = 32;

    /// <summary>The QPC tick rate the protocol's ages divide by.</summary>
    public const int OffQpcFrequency = 40;

    /// <summary>The capture generation.</summary>
    public const int OffGeneration = 48;

    /// <summary>The monotonically increasing count of frames the writer has published.</summary>
    public const int OffFramesPublished = 56;

    /// <summary>How many canvases the section carries.</summary>
    public const int CanvasCount = 2;

    /// <summary>The canvas table: one <see cref="CanvasEntryBytes"/> entry per canvas.</summary>
    public const int OffCanvasTable = 64;

    /// <summary>The per-slot sequence words, one <c>uint64</c> per canvas and slot.</summary>
    public const int OffSlotSeq = 256;

    /// <summary>The per-slot presentation QPC words, one <c>uint64</c> per canvas and slot.</summary>
    public const int OffSlotQpc = 384;

    /// <summary>Entry field: the canvas width, pixels.</summary>
    public const int CanvasOffWidth = 0;

    /// <summary>Entry field: the canvas height, pixels.</summary>
    public const int CanvasOffHeight = 4;

    /// <summary>Entry field: picture row stride — pixels packed tight (equal to <c>Width</c>).</summary>
    public const int CanvasOffStrideY = 8;

    /// <summary><c>uint32</c>: one canvas's slot, <c>Nv12Bytes</c> rounded up to 4096.</summary>
    public const int CanvasOffSlotBytes = 12;

    /// <summary>Entry field: absolute offset of slot 0 in the mapping.</summary>
    public const int CanvasOffFirstSlot = 16;

    /// <summary>Entry field: the presented slot.</summary>
    public const int CanvasOffPresentSlot = 20;

    /// <summary>Entry field: the latest live slot.</summary>
    public const int CanvasOffLatestLive = 24;

    /// <summary>Entry field: reserved, zero.</summary>
    public const int CanvasOffReserved = 28;

    /// <summary>Canvas 0 width, pixels: the SD canvas, BT.601.</summary>
    public const int Canvas0Width = 640;

    /// <summary>Canvas 0 height, pixels.</summary>
    public const int Canvas0Height = 480;

    /// <summary>Canvas 0 row stride — one byte per pixel, no padding.</summary>
    public const int Canvas0StrideY = 640;

    /// <summary>Canvas 0 NV12 chroma offset: the luma plane's size.</summary>
    public const int Canvas0UvOffset = 307200;

    /// <summary>Canvas 0 slot size: <c>Nv12Bytes</c> 460800 rounded up to 4096.</summary>
    public const int Canvas0SlotBytes = 462848;

    /// <summary>Canvas 0 first slot offset — right after the header.</summary>
    public const int Canvas0FirstSlot = 4096;

    /// <summary>Canvas 1 width, pixels: the HD canvas, BT.709.</summary>
    public const int Canvas1Width = 1280;

    /// <summary>Canvas 1 height, pixels.</summary>
    public const int Canvas1Height = 720;

    /// <summary>Canvas 1 row stride — one byte per pixel, no padding.</summary>
    public const int Canvas1StrideY = 1280;

    /// <summary>Canvas 1 NV12 chroma offset: the luma plane's size.</summary>
    public const int Canvas1UvOffset = 921600;

    /// <summary>Canvas 1 slot size: <c>Nv12Bytes</c> 1382400 rounded up to 4096.</summary>
    public const int Canvas1SlotBytes = 1384448;

    /// <summary>Canvas 1 first slot offset — after canvas 0's slots.</summary>
    public const int Canvas1FirstSlot = 2318336;

    /// <summary>The section's length in bytes.</summary>
    public const int SectionBytes = 9240576;

    /// <summary>The tallest picture that is BT.601; taller pictures are BT.709.</summary>
    public const int Bt601MaxHeight = 576;

    /// <summary>The first live slot.</summary>
    public const int SlotLive0 = 0;

    /// <summary>The second live slot.</summary>
    public const int SlotLive1 = 1;

    /// <summary>The third live slot.</summary>
    public const int SlotLive2 = 2;

    /// <summary>The paused card's slot.</summary>
    public const int SlotPausedCard = 3;

    /// <summary>The no-signal card's slot.</summary>
    public const int SlotNoSignalCard = 4;

    /// <summary>The live slots per canvas: a slot below this is live.</summary>
    public const int LiveSlotCount = 3;

    /// <summary>The slots per canvas: the live slots plus the two cards.</summary>
    public const int SlotCount = 5;

    /// <summary>NV12 black luma, limited range.</summary>
    public const int Nv12BlackY = 16;

    /// <summary>NV12 chroma neutral.</summary>
    public const int Nv12BlackUv = 128;

    /// <summary>The header's default cadence: 30 fps numerator.</summary>
    public const int FpsNum = 30;

    /// <summary>The cadence's denominator.</summary>
    public const int FpsDen = 1;

    /// <summary>The writer restamps its heartbeat this often.</summary>
    public const int HeartbeatIntervalMs = 250;

    /// <summary>How old a heartbeat may be before the writer counts as gone.</summary>
    public const int HeartbeatStaleMs = 1000;

    /// <summary>How long the writer may go without a frame while live.</summary>
    public const int WriterNoFrameMs = 2000;

    /// <summary>The reader's staleness cutoff — older than this is a frozen picture, not a fresh one.</summary>
    public const int FrameStaleMs = 3000;

    /// <summary>The absolute offset of <paramref name="canvas"/>'s slot <paramref name="slot"/>'s sequence word.</summary>
    public static int SlotSeqOffset(int canvas, int slot) =>
        OffSlotSeq + (canvas * SlotCount + slot) * 8;

    /// <summary>The absolute offset of <paramref name="canvas"/>'s slot <paramref name="slot"/>'s presentation word.</summary>
    public static int SlotQpcOffset(int canvas, int slot) =>
        OffSlotQpc + (canvas * SlotCount + slot) * 8;

    /// <summary>The absolute offset of <paramref name="canvas"/>'s entry in the canvas table.</summary>
    public static int CanvasEntryOffset(int canvas) => OffCanvasTable + (canvas * CanvasEntryBytes);

    /// <summary>Whether a slot is one of the live slots rather than a card.</summary>
    public static bool IsLiveSlot(int slot) => (uint)slot < (uint)LiveSlotCount;

    /// <summary>The pixel format code of NV12.</summary>
    public const int PixelFormatNv12 = 1;

    /// <summary>The size of one entry in the canvas table.</summary>
    public const int CanvasEntryBytes = 32;

    /// <summary>The canvases in table order: index 0 the SD canvas, index 1 the HD canvas.</summary>
    public static IReadOnlyList<CameraCanvas> Canvases { get; } =
    [
        new CameraCanvas(
            Index: 0,
            Width: Canvas0Width,
            Height: Canvas0Height,
            StrideY: Canvas0StrideY,
            UvOffset: Canvas0UvOffset,
            SlotBytes: Canvas0SlotBytes,
            FirstSlot: Canvas0FirstSlot),
        new CameraCanvas(
            Index: 1,
            Width: Canvas1Width,
            Height: Canvas1Height,
            StrideY: Canvas1StrideY,
            UvOffset: Canvas1UvOffset,
            SlotBytes: Canvas1SlotBytes,
            FirstSlot: Canvas1FirstSlot),
    ];

    // The per-process forms: one section and event per producer process.

    /// <summary>This process's section name — the pid suffix gives every producer its own section.</summary>
    public static string SectionNameOfThisProcess { get; } =
        $"{SectionNameLocal}.{Environment.ProcessId}";

    /// <summary>This process's event name. See <see cref="SectionNameOfThisProcess"/>.</summary>
    public static string EventNameOfThisProcess { get; } =
        $"{EventNameLocal}.{Environment.ProcessId}";
}

/// <summary>One canvas's published geometry — its entry in the canvas table.</summary>
public readonly record struct CameraCanvas(
    int Index,
    int Width,
    int Height,
    int StrideY,
    int UvOffset,
    int SlotBytes,
    int FirstSlot)
{
    /// <summary>The NV12 picture size: <see cref="UvOffset"/> plus its half-size chroma plane.</summary>
    public int Nv12Bytes => UvOffset + UvOffset / 2;

    /// <summary>The absolute offset of <paramref name="slot"/>'s pixels.</summary>
    public int SlotOffset(int slot) => FirstSlot + slot * SlotBytes;
}
