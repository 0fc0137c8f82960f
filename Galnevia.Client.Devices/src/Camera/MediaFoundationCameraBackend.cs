/*
 * Enumerates video capture devices through Media Foundation, lists the media types each one offers
 * as NativeCameraMode values, and creates the source and reader that MediaFoundationSource opens.
 * Listing devices and reading modes run on a fresh multithreaded-apartment thread inside a
 * MediaFoundationScope and give up after 20 seconds, while opening runs on the caller's thread.
 * The device source comes from an injected factory, so Over can substitute another; Instance uses
 * CreateSource, which binds the device by its symbolic link. Describe, ColorOf and FormatOf
 * translate media-type attributes and subtype GUIDs into the client's own format and colour types.
 */
using System.Runtime.ExceptionServices;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace Galnevia.Client.Devices.Camera;

/// <summary>
/// Cameras, off Windows' own camera stack.
/// </summary>
internal sealed class MediaFoundationCameraBackend : ICameraBackend
{
    /// <summary>
    /// The shared instance, which ListDevicesCore also asks for IsGalneviaCamera whatever backend
    /// the caller holds.
    /// </summary>
    public static MediaFoundationCameraBackend Instance { get; } = new(CreateSource);

    /// <summary>
    /// Bounds each ListDevices and ReadModes call; past it the caller gets a TimeoutException while
    /// the worker thread is left running.
    /// </summary>
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// <c>MF_E_NO_MORE_TYPES</c>.
    /// </summary>
    private const int NoMoreTypes = unchecked((int)0xC00D36B9);

    /// <summary>
    /// Where the picture is, as a stream of the source reader.
    /// </summary>
    internal static int VideoStream => unchecked((int)0xFFFFFFFC); // MF_SOURCE_READER_FIRST_VIDEO_STREAM

    /// <summary>
    /// Maps a device symbolic link to a new media source; every ReadModes and Open call creates its
    /// own.
    /// </summary>
    private readonly Func<string, IMFMediaSource> _createSource;

    private MediaFoundationCameraBackend(Func<string, IMFMediaSource> createSource)
    {
        _createSource = createSource;
    }

    /// <summary>
    /// A backend over an injected source.
    /// </summary>
    internal static MediaFoundationCameraBackend Over(Func<string, IMFMediaSource> createSource) =>
        new(createSource);

    public IReadOnlyList<CameraDevice> ListDevices() =>
        RunOnMultithreadedThread(ListDevicesCore, QueryTimeout);

    public IReadOnlyList<NativeCameraMode> ReadModes(string id)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);

        // The factory runs on the worker thread inside ReadModesCore, so the source is created,
        // read and shut down in one apartment and one Media Foundation session.
        return RunOnMultithreadedThread(() => ReadModesCore(() => _createSource(id)), QueryTimeout);
    }

    public ICameraSource Open(string id, NativeCameraMode mode)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);

        return MediaFoundationSource.Open(() => _createSource(id), mode);
    }

    public ICameraSource Open(string id, Func<IReadOnlyList<NativeCameraMode>, NativeCameraMode> choose)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentNullException.ThrowIfNull(choose);

        // Overrides the interface default so the source factory, not a separate ReadModes call,
        // reaches MediaFoundationSource with the chooser.
        return MediaFoundationSource.Open(() => _createSource(id), choose);
    }

    public bool IsGalneviaCamera(string id, string name) =>
        GalneviaCameraRecognizer.IsGalneviaCamera(name, () => CameraInterop.ReadSourceClassId(id));

    /// <summary>
    /// The camera at <paramref name="id"/>, as a media source.
    /// </summary>
    internal static IMFMediaSource CreateSource(string id)
    {
        using var attributes = MediaFactory.MFCreateAttributes(2);
        attributes.Set(CaptureDeviceAttributeKeys.SourceType, CaptureDeviceAttributeKeys.SourceTypeVidcap)
            .CheckError();
        attributes.Set(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink, id).CheckError();

        return MediaFactory.MFCreateDeviceSource(attributes);
    }

    /// <summary>
    /// The reader the pictures of <paramref name="source"/> are taken off.
    /// </summary>
    internal static IMFSourceReader CreateReader(IMFMediaSource source)
    {
        using var attributes = MediaFactory.MFCreateAttributes(2);

        // The reader is allowed to process the video it delivers.
        attributes.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u).CheckError();

        return MediaFactory.MFCreateSourceReaderFromMediaSource(source, attributes);
    }

    /// <summary>
    /// The resolution, the format and the speed one media type offers, that is all.
    /// </summary>
    internal static NativeCameraMode Describe(IMFMediaType type, int index)
    {
        var subtype = type.GetGUID(MediaTypeAttributeKeys.Subtype);

        MediaFactory.MFGetAttributeSize(type, MediaTypeAttributeKeys.FrameSize, out var width, out var height);
        MediaFactory.MFGetAttributeRatio(type, MediaTypeAttributeKeys.FrameRate, out var numerator, out var denominator);

        (var format, var formatName) = FormatOf(subtype);

        // Sizes above int.MaxValue are clamped rather than wrapped, and a zero denominator gives a
        // rate of 0; a rate of 30000/1001 reads as about 29.97. The index is kept so the mode can
        // be found again among the reader's native types.
        return new NativeCameraMode(
            (int)Math.Min(width, (uint)int.MaxValue),
            (int)Math.Min(height, (uint)int.MaxValue),
            format,
            denominator == 0 ? 0 : (double)numerator / denominator,
            formatName,
            index);
    }

    /// <summary>
    /// What one negotiated media type delivers.
    /// </summary>
    internal static YuvColorSpace ColorOf(IMFMediaType nativeType, int height, bool compressedSource)
    {
        // A compressed source's pictures are taken as full-range BT.601 unless its media type
        // says otherwise.
        var assumed = compressedSource
            ? new YuvColorSpace(YuvMatrix.Bt601, true)
            : YuvColorSpace.Assumed(height, false);

        // An absent attribute reads as 0 and, like any unlisted value, falls back to the assumed
        // matrix; values 4 and 5 both map to BT.2020.
        var matrix = MediaFactory.MFGetAttributeUInt32(nativeType, MediaTypeAttributeKeys.YuvMatrix, 0) switch
        {
            1 => YuvMatrix.Bt709,
            2 => YuvMatrix.Bt601,
            3 => YuvMatrix.Smpte240M,
            4 or 5 => YuvMatrix.Bt2020,
            _ => assumed.Matrix,
        };

        // Range is decided apart from the matrix, so a type may name one and leave the other to
        // the assumption.
        var fullRange = MediaFactory.MFGetAttributeUInt32(nativeType, MediaTypeAttributeKeys.VideoNominalRange, 0) switch
        {
            1 => true,
            2 => false,
            _ => assumed.FullRange,
        };

        return new YuvColorSpace(matrix, fullRange);
    }

    /// <summary>
    /// Whether enumerating <c>TryGetNativeMediaType</c>'s types ended by running out of them.
    /// </summary>
    internal static bool IsEndOfTypes(SharpGenException exception) =>
        exception.ResultCode.Code == NoMoreTypes;

    /// <summary>
    /// The format of <paramref name="subtype"/> and what it is called in diagnostics.
    ///
    /// The format is <see cref="CameraPixelFormat.Other"/> for anything this client does not
    /// know, which leaves the source to refuse a format it cannot read rather than to read one
    /// wrongly.
    /// </summary>
    internal static (CameraPixelFormat Format, string Name) FormatOf(Guid subtype)
    {
        // I420 and IYUV share one format; any unlisted subtype becomes Other.
        var format = subtype switch
        {
            _ when subtype == VideoFormatGuids.NV12 => CameraPixelFormat.Nv12,
            _ when subtype == VideoFormatGuids.YUY2 => CameraPixelFormat.Yuy2,
            _ when subtype == VideoFormatGuids.Uyvy => CameraPixelFormat.Uyvy,
            _ when subtype == VideoFormatGuids.I420 || subtype == VideoFormatGuids.Iyuv => CameraPixelFormat.I420,
            _ when subtype == VideoFormatGuids.Yv12 => CameraPixelFormat.Yv12,
            _ when subtype == VideoFormatGuids.Rgb24 => CameraPixelFormat.Rgb24,
            _ when subtype == VideoFormatGuids.Rgb32 => CameraPixelFormat.Rgb32,
            _ when subtype == VideoFormatGuids.Argb32 => CameraPixelFormat.Argb32,
            _ when subtype == VideoFormatGuids.Mjpg => CameraPixelFormat.Mjpg,
            _ => CameraPixelFormat.Other,
        };

        var code = FourCharacterCode(subtype);

        // The diagnostic name prefers the four-character code; only an unknown format without one
        // falls back to the GUID's string form.
        return (format, code.Length == 0 && format == CameraPixelFormat.Other ? subtype.ToString() : code);
    }

    /// <summary>
    /// The four-character code behind a format, when there is one.
    /// </summary>
    private static string FourCharacterCode(Guid subtype)
    {
        // Guid.TryWriteBytes writes the first 32-bit field little-endian, so bytes 0 to 3 hold the
        // characters in reading order.
        Span<byte> bytes = stackalloc byte[16];
        subtype.TryWriteBytes(bytes);

        // `FOURCC-GUID` is the four characters followed by the subtype base GUID's tail.
        if (!bytes[4..].SequenceEqual(new Guid("00000000-0000-0010-8000-00aa00389b71").ToByteArray().AsSpan(4)))
        {
            // The subtype is not built on the base GUID, so it carries no code.
            return string.Empty;
        }

        Span<char> chars = stackalloc char[4];
        for (var i = 0; i < 4; i++)
        {
            // Only printable ASCII is accepted, so a code with control or high bytes gives no
            // name.
            if (bytes[i] is < 0x20 or >= 0x7f)
            {
                return string.Empty;
            }

            chars[i] = (char)bytes[i];
        }

        return new string(chars);
    }

    private static List<CameraDevice> ListDevicesCore()
    {
        // Declared first, so it is disposed only after the activation collection below.
        using var session = MediaFoundationScope.Enter();

        var devices = new List<CameraDevice>();

        using var activates = MediaFactory.MFEnumVideoDeviceSources();

        foreach (var activate in activates)
        {
            try
            {
                // Either read throwing skips just this device through the catch below.
                var id = activate.GetAllocatedString(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink);
                var name = activate.GetAllocatedString(CaptureDeviceAttributeKeys.FriendlyName);

                // A device without a symbolic link could not be opened later, so it is left out; a
                // blank name only gets a placeholder.
                if (!string.IsNullOrWhiteSpace(id))
                {
                    var resolvedName = string.IsNullOrWhiteSpace(name) ? "Camera" : name.Trim();

                    devices.Add(new CameraDevice(id, resolvedName, Instance.IsGalneviaCamera(id, resolvedName)));
                }
            }
            catch (SharpGenException)
            {
                // One camera whose attributes cannot be read says nothing about the others; a
                // camera nothing can be said about is no camera this program can open.
            }
            finally
            {
                // Each activation object is released even when its attributes could not be read.
                activate.Dispose();
            }
        }

        return devices;
    }

    /// <summary>
    /// The modes of what is at the end of <paramref name="source"/>.
    /// </summary>
    internal static List<NativeCameraMode> ReadModesOf(IMFMediaSource source)
    {
        // The reader is released here; the source stays with the caller, which shuts it down.
        using var reader = CreateReader(source);

        return ReadModesOf(reader);
    }

    /// <summary>
    /// The modes a reader's camera can produce, in the order Windows lists them in.
    /// </summary>
    internal static List<NativeCameraMode> ReadModesOf(IMFSourceReader reader)
    {
        var modes = new List<NativeCameraMode>();

        // The loop has no bound; it ends only when the reader reports no more types, and any other
        // failure propagates to the caller.
        for (var index = 0; ; index++)
        {
            IMFMediaType? type;
            try
            {
                type = reader.GetNativeMediaType(VideoStream, index);
            }
            catch (SharpGenException exception) when (IsEndOfTypes(exception))
            {
                return modes;
            }

            using (type)
            {
                // Each media type is disposed once described, and the recorded index is the one
                // GetNativeMediaType was asked for.
                modes.Add(Describe(type, index));
            }
        }
    }

    private static List<NativeCameraMode> ReadModesCore(Func<IMFMediaSource> createSource)
    {
        using var session = MediaFoundationScope.Enter();

        // The finally below runs before the session is disposed, so the source is released while
        // Media Foundation is still started.
        var source = createSource();
        try
        {
            return ReadModesOf(source);
        }
        finally
        {
            try
            {
                source.Shutdown();
            }
            catch (SharpGenException)
            {
                // A source that refuses to shut down is still released below.
            }

            source.Dispose();
        }
    }

    private static T RunOnMultithreadedThread<T>(Func<T> work, TimeSpan timeout)
    {
        // Written by the worker and read only after Join returns true, which makes the worker's
        // writes visible here.
        T result = default!;
        ExceptionDispatchInfo? failure = null;

        var thread = new Thread(() =>
        {
            try
            {
                // The apartment is entered on the worker itself, so the calling thread's apartment
                // never matters to the query.
                using (CameraInterop.EnterMultithreadedApartment())
                {
                    result = work();
                }
            }
            catch (Exception exception)
            {
                // Captured so the failure is rethrown on the caller with its original stack trace.
                failure = ExceptionDispatchInfo.Capture(exception);
            }
        })
        {
            // A worker still stuck after a timeout does not keep the process alive.
            IsBackground = true,
            Name = "Galnevia camera query",
        };

        thread.Start();

        if (!thread.Join(timeout))
        {
            // The worker is abandoned, not stopped; a result it produces later is discarded.
            throw new TimeoutException("Windows did not answer the question about the cameras in time.");
        }

        failure?.Throw();

        return result;
    }
}
