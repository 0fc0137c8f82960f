/*
 * Creates the Direct3D 11 device that the stream is decoded and drawn on, choosing a graphics card
 * by trying candidates in order. RankedCards lists the hardware adapters by GPU preference, or
 * else by dedicated memory, and moves the named card to the front. TryCreate walks that list
 * through TryCreateOn, which creates a device first with and then without video support and hands
 * it to Build. Build adds multithread protection, the DXGI factory, the Direct2D objects and the
 * video device, and ConverterProblem checks H.264-to-NV12 decoding and NV12-to-BGRA conversion.
 * FindDecodingCards uses the same path with throwaway devices to list the cards that decode.
 */
namespace Galnevia.Client.Rendering;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Vortice.Direct2D1;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using FeatureLevel = Vortice.Direct3D.FeatureLevel;

/// <summary>
/// The Direct3D 11 device the streamed frames are decoded and drawn on, with its DXGI factory,
/// its Direct2D device and its video device.
/// </summary>
internal sealed class GraphicsInstance
{
    /// <summary>
    /// Vendor id compared in RankedCards to drop those adapters from the ranked list.
    /// </summary>
    private const uint MicrosoftVendor = 0x1414;

    /// <summary>
    /// Why the preferred graphics card is not the one in use, or the empty string when there
    /// was no preference or it was met.
    /// </summary>
    public string PreferenceUnmet { get; private set; } = string.Empty;

    /// <summary>
    /// Passed to D3D11CreateDevice, highest first, so a card that supports neither level gets no
    /// device and no level below 11_0 is ever used.
    /// </summary>
    private static readonly FeatureLevel[] Levels =
        [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0];

    /// <summary>
    /// The decoder profile that ConverterProblem passes to CheckVideoDecoderFormat; it is the only
    /// profile checked.
    /// </summary>
    private static readonly Guid H264Profile = Guid.Parse("1b81be68-a0c7-11d3-b984-00c04f2e73c5");

    /// <summary>
    /// Takes ownership of every COM object passed in, and Dispose releases them; Build is the only
    /// caller.
    /// </summary>
    private GraphicsInstance(
        long generation,
        ID3D11Device device,
        ID3D11DeviceContext context,
        bool isHardware,
        string adapterName,
        IDXGIFactory2 factory,
        ID2D1Factory1 direct2D,
        ID2D1Device direct2DDevice,
        ID3D11VideoDevice? video,
        string decodeProblem)
    {
        Generation = generation;
        Device = device;
        Context = context;
        IsHardware = isHardware;
        AdapterName = adapterName;
        Factory = factory;
        Direct2D = direct2D;
        Direct2DDevice = direct2DDevice;
        Video = video;
        DecodeProblem = decodeProblem;
        // The IDXGIFactory5 reference is released when the constructor ends, and only the tearing
        // flag is kept; the flag is false when the factory lacks that interface.
        using var factory5 = factory.QueryInterfaceOrNull<IDXGIFactory5>();
        AllowTearing = factory5?.PresentAllowTearing ?? false;
    }

    /// <summary>The generation the device was created in.</summary>
    public long Generation { get; }

    public ID3D11Device Device { get; }

    /// <summary>
    /// The immediate context; Build turns on multithread protection for it when ID3D11Multithread
    /// is available.
    /// </summary>
    public ID3D11DeviceContext Context { get; }
    /// <summary>
    /// False for WARP, and also for an adapter that DXGI flags as software even when it was asked
    /// for as hardware.
    /// </summary>
    public bool IsHardware { get; }

    /// <summary>
    /// The untrimmed description that Build reads from the device's own adapter, so with a null
    /// adapter it names the card Direct3D picked.
    /// </summary>
    public string AdapterName { get; }

    /// <summary>
    /// The factory that created the device's adapter; this instance owns the reference.
    /// </summary>
    public IDXGIFactory2 Factory { get; }

    public ID2D1Factory1 Direct2D { get; }

    public ID2D1Device Direct2DDevice { get; }

    /// <summary>
    /// Null when the device does not expose the video interface, and CanDecode is then false.
    /// </summary>
    public ID3D11VideoDevice? Video { get; }
    public bool AllowTearing { get; }

    /// <summary>
    /// Empty only when every ConverterProblem check passed on a hardware device; otherwise it holds
    /// the first failing reason.
    /// </summary>
    public string DecodeProblem { get; }

    /// <summary>
    /// Whether the streamed frames can be decoded on this device.
    /// </summary>
    public bool CanDecode => IsHardware && Video is not null && DecodeProblem.Length == 0;

    /// <summary>
    /// The native pointer of the device.
    /// </summary>
    public IntPtr DevicePointer => Device.NativePointer;

    /// <summary>
    /// True once DeviceRemovedReason reports a failure code, after which the device has to be
    /// created again.
    /// </summary>
    public bool IsRemoved => Device.DeviceRemovedReason.Failure;

    /// <summary>
    /// Creates a device on the preferred graphics card, else on the first ranked card that can
    /// decode, else on the first card a device could be made on, else on the default adapter
    /// and last on the WARP software rasterizer.
    /// </summary>
    /// <param name="generation">The generation the device carries.</param>
    /// <param name="preferred">The name of the preferred graphics card, or null.</param>
    /// <param name="failure">The reason of the last failed device creation.</param>
    /// <returns>The device, or null when every device creation failed.</returns>
    public static GraphicsInstance? TryCreate(
        long generation,
        string? preferred,
        out string failure)
    {
        // Each failed attempt in TryCreateOn overwrites this, so it holds the latest failure
        // reason, which can come from an earlier card even when a later card gave a device.
        failure = string.Empty;

        // The adapters returned are owned here and are disposed one by one in the loop; named is
        // true only when the preferred card was found and put first.
        var (cards, named) = RankedCards(preferred);

        // When a preference was given but no card matches, this reason goes onto whatever device
        // is returned; the loop below may replace it.
        var preferredAbsent = string.IsNullOrWhiteSpace(preferred) || named
            ? string.Empty
            : "it is no graphics card of this PC";

        // Set when the preferred card gave a device that cannot decode, so the end of the method
        // can tell whether the returned fallback is that card.
        GraphicsInstance? preferredInstead = null;
        // The first device that was made but cannot decode; it is kept in case no card decodes,
        // and released once one does.
        GraphicsInstance? fallback = null;

        for (var index = 0; index < cards.Count; index++)
        {
            // Only index 0 can be the preferred card, and only when RankedCards found it by name.
            var isPreferred = named && index == 0;
            var card = cards[index];

            // Each adapter reference is released after its turn, even when its device is returned;
            // Build reads the adapter back from the device instead.
            using (card)
            {
                // DriverType.Unknown is what D3D11CreateDevice requires when an explicit adapter
                // is passed.
                var device = TryCreateOn(card, DriverType.Unknown, hardware: true, generation, ref failure);
                if (device is null)
                {
                    if (isPreferred)
                    {
                        // Replaces the not-found reason with the creation error, then the next
                        // ranked card is tried.
                        preferredAbsent = "no device could be made on it (" + failure + ")";
                    }

                    continue;
                }

                // The first device that decodes wins. For example, with the preferred card A
                // unable to decode and the next card B able to, A becomes the fallback, and B is
                // returned with the reason "it cannot decode H.264 here: …".
                if (device.CanDecode)
                {
                    // The kept fallback will not be returned, so it is released here.
                    fallback?.Dispose();
                    device.PreferenceUnmet = preferredAbsent;
                    return device;
                }

                // A card that cannot decode is kept as the fallback when it is the first one.
                if (isPreferred)
                {
                    // Remembered so that, if no card decodes, the returned fallback can be
                    // recognized as the preferred card itself.
                    preferredInstead = device;
                    preferredAbsent = "it cannot decode H.264 here: " + device.DecodeProblem;
                }

                // Only the first non-decoding device is kept; when the preferred card gave a
                // device, it is always this first one because it is at index 0.
                if (fallback is null)
                {
                    fallback = device;
                }
                else
                {
                    // Later non-decoding devices are released at once.
                    device.Dispose();
                }
            }
        }

        if (fallback is not null)
        {
            // No card decodes, so the first device made is returned. If that device is the
            // preferred card, the preference counts as met, and its DecodeProblem still tells why
            // it cannot decode.
            fallback.PreferenceUnmet = ReferenceEquals(fallback, preferredInstead)
                ? string.Empty
                : preferredAbsent;
            return fallback;
        }

        // Then the default adapter, and last the software rasterizer.
        foreach (var (driver, hardware) in new[]
                 {
                     (DriverType.Hardware, true),
                     (DriverType.Warp, false),
                 })
        {
            // Reached only when no ranked card gave a device, including when the list was empty.
            // The null adapter lets Direct3D choose one for Hardware; WARP passes hardware: false,
            // so its CanDecode is false.
            var device = TryCreateOn(null, driver, hardware, generation, ref failure);
            if (device is not null)
            {
                // The reason gathered in the loop is carried over unchanged.
                device.PreferenceUnmet = preferredAbsent;
                return device;
            }
        }

        // Every attempt failed, and failure holds the error from the last WARP attempt.
        return null;
    }

    /// <summary>
    /// The names of the graphics cards of the PC that can decode the streamed video, in the
    /// order of RankedCards, and the name of the first of them.
    /// </summary>
    public static DecodingCards FindDecodingCards()
    {
        var names = new List<string>();
        // Creation errors collect here and are never reported; a card that fails is simply left
        // out.
        var unusedTrouble = "";
        // With no preference, the order is the ranking alone.
        var (cards, _) = RankedCards(preferred: null);

        foreach (var card in cards)
        {
            using (card)
            {
                var name = card.Description1.Description.Trim();
                // A name is skipped only after a card of that name has already decoded; a card of
                // the same name that failed earlier does not stop the next one from being tried.
                if (names.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Each card gets a full throwaway device with generation 0, only to read
                // CanDecode, and the device is released right after.
                var device = TryCreateOn(card, DriverType.Unknown, hardware: true, generation: 0, ref unusedTrouble);
                if (device is null)
                {
                    continue;
                }

                var decodes = device.CanDecode;
                device.Dispose();
                if (decodes)
                {
                    names.Add(name);
                }
            }
        }

        // MostPowerful is the first decoding card in ranked order, or null when no card decodes.
        return new(names, names.Count > 0 ? names[0] : null);
    }

    /// <summary>
    /// The index of the first name in the list that equals the preferred name, trimmed and
    /// compared case-insensitively, or -1 when the preferred name is null, empty or not found.
    /// </summary>
    internal static int IndexOfNamed(IReadOnlyList<string> ranked, string? preferred)
    {
        // For example, ranked ["Card A ", "card b"] with preferred " CARD B" gives 1, and a
        // preferred value that is only spaces gives -1.
        var name = preferred?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return -1;
        }

        for (var index = 0; index < ranked.Count; index++)
        {
            if (string.Equals(ranked[index].Trim(), name, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// The hardware graphics cards of the PC, the highest performance one first, and whether
    /// the preferred card was found and moved to the front.
    /// </summary>
    private static (List<IDXGIAdapter1> Cards, bool Named) RankedCards(string? preferred)
    {
        // The caller owns every adapter added here and must dispose each one.
        var cards = new List<IDXGIAdapter1>();
        var namedFirst = false;

        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            // When the factory exposes IDXGIFactory6, DXGI orders the adapters by high-performance
            // preference itself, and the sort below is skipped.
            using var factory6 = factory.QueryInterfaceOrNull<IDXGIFactory6>();

            // The index runs until enumeration fails, which is how DXGI signals that it is past
            // the last adapter.
            for (var index = 0u; ; index++)
            {
                var found = factory6 is not null
                    ? factory6.EnumAdapterByGpuPreference<IDXGIAdapter1>(index, GpuPreference.HighPerformance, out var card)
                    : factory.EnumAdapters1(index, out card);
                if (found.Failure || card is null)
                {
                    break;
                }

                var description = card.Description1;

                // Software adapters and the Microsoft Basic Display Adapter are skipped.
                if (description.Flags.HasFlag(AdapterFlags.Software) ||
                    description.VendorId == MicrosoftVendor)
                {
                    // Skipped adapters are released at once because they are never returned.
                    card.Dispose();
                    continue;
                }

                cards.Add(card);
            }

            if (factory6 is null)
            {
                // Without a GPU preference, the card with the most dedicated video memory
                // comes first.
                cards = cards
                    .OrderByDescending(card => card.Description1.DedicatedVideoMemory)
                    .ToList();
            }

            // The descriptions are untrimmed here; IndexOfNamed trims both sides.
            var names = new List<string>();
            names.AddRange(cards.Select(candidate => candidate.Description1.Description));

            // For example, with cards [X, Y, Z] and the preference matching Y, the index is 1, the
            // list becomes [Y, X, Z] and namedFirst is true.
            var named = IndexOfNamed(names, preferred);
            if (named >= 0)
            {
                var hit = cards[named];
                cards.RemoveAt(named);
                cards.Insert(0, hit);
                namedFirst = true;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The cards found before the failure are returned.
        }

        return (cards, namedFirst);
    }

    private static GraphicsInstance? TryCreateOn(
        IDXGIAdapter? adapter,
        DriverType driver,
        bool hardware,
        long generation,
        ref string failure)
    {
        // Used only in failure messages; with no adapter it names the driver type, such as "Warp
        // device".
        var label = adapter is not null
            ? adapter.Description.Description.Trim()
            : $"{driver} device";

        // A device with video support is tried first, then one without it.
        foreach (var flags in new[]
                 {
                     DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
                     DeviceCreationFlags.BgraSupport
                 })
        {
            // The feature level reached is discarded; Levels already ensures at least 11_0.
            var result = D3D11.D3D11CreateDevice(
                adapter,
                driver,
                flags,
                Levels,
                out var device,
                out _,
                out var context);

            if (result.Failure || device is null || context is null)
            {
                // Records the label, the flags and the result code as eight hex digits, then the
                // next flag set is tried; a second failure overwrites the first.
                failure = $"{label} ({flags}): 0x{result.Code:X8}";
                context?.Dispose();
                device?.Dispose();
                continue;
            }

            try
            {
                // On success, the device and context belong to the new instance.
                return Build(generation, device, context, hardware);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Build threw, so its message takes the place of a result code in the reason and
                // the next flag set is tried.
                failure = $"{label} ({flags}): {exception.Message}";
                context.Dispose();
                device.Dispose();
            }
        }

        // Both flag sets failed, and failure holds the error from the second one.
        return null;
    }

    public void Dispose()
    {
        // Clears and flushes the context so that pending work is ended; any error here is
        // swallowed so the releases below still run.
        try
        {
            Context.ClearState();
            Context.Flush();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }

        // Objects built on the device are released first and the device last.
        Video?.Dispose();
        Direct2DDevice.Dispose();
        Direct2D.Dispose();
        Factory.Dispose();
        Context.Dispose();
        Device.Dispose();
    }

    private static GraphicsInstance Build(
        long generation,
        ID3D11Device device,
        ID3D11DeviceContext context,
        bool hardware)
    {
        // When the context exposes ID3D11Multithread, Direct3D then serializes calls on it that
        // come from several threads.
        using (var multithread = context.QueryInterfaceOrNull<ID3D11Multithread>())
        {
            multithread?.SetMultithreadProtected(true);
        }

        // The adapter is read back from the device, so it is the one actually used even when no
        // adapter was passed.
        using var dxgi = device.QueryInterface<IDXGIDevice>();
        using var adapter = dxgi.GetAdapter();
        var adapterName = adapter.Description.Description;
        using var adapter1 = adapter.QueryInterfaceOrNull<IDXGIAdapter1>();
        // A device asked for as hardware still counts as software when its adapter carries the
        // software flag, which skips the decode checks and makes CanDecode false.
        if (adapter1 is not null && adapter1.Description1.Flags.HasFlag(AdapterFlags.Software))
        {
            hardware = false;
        }

        var factory = adapter.GetParent<IDXGIFactory2>();
        // Each instance gets its own multithreaded Direct2D factory, and its Direct2D device is
        // built on the same DXGI device as the Direct3D device.
        ID2D1Factory1? direct2D = null;
        ID2D1Device direct2DDevice;
        try
        {
            direct2D = D2D1.D2D1CreateFactory<ID2D1Factory1>(FactoryType.MultiThreaded);
            direct2DDevice = direct2D.CreateDevice(dxgi);
        }
        catch
        {
            direct2D?.Dispose();
            factory.Dispose();
            throw;
        }

        var video = device.QueryInterfaceOrNull<ID3D11VideoDevice>();
        // Software devices skip the checks and get a fixed reason instead.
        var problem = hardware ? ConverterProblem(video) : "the device is the software rasterizer";

        return new(
            generation,
            device,
            context,
            hardware,
            adapterName,
            factory,
            direct2D,
            direct2DDevice,
            video,
            problem);
    }

    /// <summary>
    /// Why the video device cannot decode H.264 into NV12 and convert NV12 to BGRA, or the
    /// empty string when it can.
    /// </summary>
    private static string ConverterProblem(ID3D11VideoDevice? video)
    {
        if (video is null)
        {
            return "the card has no video device";
        }

        // Serves only to open a processor enumerator for the format queries below, with its size
        // fixed at 64 by 64 and its rate at 60 frames a second.
        var description = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = new Rational(60, 1),
            InputWidth = 64,
            InputHeight = 64,
            OutputFrameRate = new Rational(60, 1),
            OutputWidth = 64,
            OutputHeight = 64,
            Usage = VideoUsage.OptimalSpeed,
        };

        try
        {
            // A failed query counts the same as no support. The checks run in order and return the
            // first problem: decoding into NV12, then NV12 as processor input, then BGRA as
            // output.
            if (video.CheckVideoDecoderFormat(H264Profile, Format.NV12, out var supported).Failure || !supported)
            {
                return "the card does not decode H.264 into NV12";
            }

            // Creating the enumerator can throw; the catch below turns that into a reason.
            using var enumerator = video.CreateVideoProcessorEnumerator(description);
            if (!enumerator.CheckVideoProcessorFormat(Format.NV12).HasFlag(VideoProcessorFormatSupport.Input))
            {
                return "the video processor of the card takes no NV12";
            }

            if (!enumerator.CheckVideoProcessorFormat(Format.B8G8R8A8_UNorm).HasFlag(VideoProcessorFormatSupport.Output))
            {
                return "the video processor of the card makes no BGRA";
            }

            return string.Empty;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any exception from the queries is turned into a reason, so ConverterProblem never
            // throws except on OutOfMemoryException.
            return "the video processor of the card could not be asked: " + exception.Message;
        }
    }
}

/// <summary>
/// The names of the graphics cards that can decode the streamed video, the most powerful
/// first, and the name of that one, or null when no card decodes.
/// </summary>
internal sealed record DecodingCards(IReadOnlyList<string> Names, string? MostPowerful);
