/*
 * Stand-in for the Vortice.MediaFoundation package: MediaFactory, the Media Foundation functions
 * the camera code calls. Startup is counted as MFStartup and MFShutdown count it. Attribute and
 * media-type objects are real stores, and the MFGetAttribute and MFSetAttribute helpers pack and
 * unpack their two 32-bit halves as mfapi.h does. There is no camera behind this stand-in: the
 * enumeration of video capture devices finds none, and creating the source of a device fails as
 * a symbolic link to no present device does.
 */
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// Media Foundation's functions.
/// </summary>
public static class MediaFactory
{
    /// <summary>How many MFStartup calls have not been matched by MFShutdown yet.</summary>
    private static int _started;

    /// <summary>
    /// Starts Media Foundation; each call is to be matched by one <see cref="MFShutdown"/>.
    /// </summary>
    public static Result MFStartup(bool useLightVersion = false)
    {
        Interlocked.Increment(ref _started);
        return Result.Ok;
    }

    /// <summary>
    /// Undoes one <see cref="MFStartup"/>.
    /// </summary>
    public static Result MFShutdown()
    {
        // Never below zero: a shutdown without a startup only reports it.
        var left = Interlocked.Decrement(ref _started);
        if (left < 0)
        {
            Interlocked.Increment(ref _started);
            return MediaFoundationResults.PlatformNotInitialized;
        }

        return Result.Ok;
    }

    /// <summary>
    /// An empty attribute store; <paramref name="initialSize"/> is a hint of how many values it
    /// will hold, taken up to 1024.
    /// </summary>
    public static IMFAttributes MFCreateAttributes(uint initialSize) => new((int)Math.Min(initialSize, 1024u));

    /// <summary>
    /// An empty media type.
    /// </summary>
    public static IMFMediaType MFCreateMediaType() => new();

    /// <summary>
    /// The activation objects of the video capture devices present: none, as this stand-in has no
    /// camera.
    /// </summary>
    public static InterfaceArray<IMFActivate> MFEnumVideoDeviceSources() => new(Array.Empty<IMFActivate>());

    /// <summary>
    /// The media source of the device that <paramref name="attributes"/> name by kind and symbolic
    /// link.
    /// </summary>
    /// <exception cref="SharpGenException">
    /// <c>MF_E_ATTRIBUTENOTFOUND</c> when the kind or the link is not given, else
    /// <c>HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND)</c>: no present device has that link.
    /// </exception>
    public static IMFMediaSource MFCreateDeviceSource(IMFAttributes attributes)
    {
        ArgumentNullException.ThrowIfNull(attributes);

        attributes.GetGUID(CaptureDeviceAttributeKeys.SourceType);
        var link = attributes.GetAllocatedString(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink);

        // The enumeration above lists every present device, and it lists none.
        throw MediaFoundationResults.Failure(MediaFoundationResults.FileNotFound, $"No device is present at {link}.");
    }

    /// <summary>
    /// A source reader over <paramref name="mediaSource"/>, configured by <paramref name="attributes"/>.
    /// </summary>
    /// <exception cref="SharpGenException">
    /// <c>MF_E_PLATFORM_NOT_INITIALIZED</c> before <see cref="MFStartup"/>, <c>MF_E_SHUTDOWN</c> for a
    /// source that was shut down.
    /// </exception>
    public static IMFSourceReader MFCreateSourceReaderFromMediaSource(IMFMediaSource mediaSource, IMFAttributes? attributes)
    {
        ArgumentNullException.ThrowIfNull(mediaSource);

        if (Volatile.Read(ref _started) <= 0)
            throw MediaFoundationResults.Failure(MediaFoundationResults.PlatformNotInitialized, "Media Foundation is not started.");
        if (mediaSource.IsShutDown)
            throw MediaFoundationResults.Failure(MediaFoundationResults.Shutdown, "The media source was shut down.");

        // Readers of this Windows version offer IMFSourceReaderEx as well.
        return new IMFSourceReaderEx(mediaSource);
    }

    /// <summary>
    /// The UINT32 under <paramref name="key"/>, or <paramref name="defaultValue"/> when there is none.
    /// </summary>
    public static uint MFGetAttributeUInt32(IMFAttributes attributes, Guid key, uint defaultValue) =>
        attributes.TryGetUInt32(key, out var value) ? value : defaultValue;

    /// <summary>
    /// A width and a height, from the upper and lower halves of the UINT64 under <paramref name="key"/>;
    /// both 0 when the attribute cannot be read.
    /// </summary>
    public static Result MFGetAttributeSize(IMFAttributes attributes, Guid key, out uint width, out uint height) =>
        GetHalves(attributes, key, out width, out height);

    /// <summary>
    /// A numerator and a denominator, from the upper and lower halves of the UINT64 under
    /// <paramref name="key"/>; both 0 when the attribute cannot be read.
    /// </summary>
    public static Result MFGetAttributeRatio(IMFAttributes attributes, Guid key, out uint numerator, out uint denominator) =>
        GetHalves(attributes, key, out numerator, out denominator);

    /// <summary>
    /// Stores a width and a height as the upper and lower halves of a UINT64.
    /// </summary>
    public static Result MFSetAttributeSize(IMFAttributes attributes, Guid key, uint width, uint height) =>
        attributes.SetUInt64(key, ((ulong)width << 32) | height);

    /// <summary>
    /// Stores a numerator and a denominator as the upper and lower halves of a UINT64.
    /// </summary>
    public static Result MFSetAttributeRatio(IMFAttributes attributes, Guid key, uint numerator, uint denominator) =>
        attributes.SetUInt64(key, ((ulong)numerator << 32) | denominator);

    private static Result GetHalves(IMFAttributes attributes, Guid key, out uint high, out uint low)
    {
        var result = attributes.GetUInt64(key, out var packed);
        high = (uint)(packed >> 32);
        low = (uint)packed;
        return result;
    }
}
