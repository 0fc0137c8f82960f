/*
 * Stand-in for the Vortice.MediaFoundation package: the GUIDs of Media Foundation that the camera
 * code names, with the values Windows' headers (mfapi.h, mfidl.h, mfreadwrite.h) give them.
 */
namespace Vortice.MediaFoundation;

/// <summary>
/// Attribute keys of a media type (<c>MF_MT_*</c>).
/// </summary>
public static class MediaTypeAttributeKeys
{
    /// <summary><c>MF_MT_MAJOR_TYPE</c>: a GUID, such as <see cref="MediaTypeGuids.Video"/>.</summary>
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");

    /// <summary><c>MF_MT_SUBTYPE</c>: a GUID, such as <see cref="VideoFormatGuids.NV12"/>.</summary>
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");

    /// <summary><c>MF_MT_FRAME_SIZE</c>: width in the upper and height in the lower 32 bits of a UINT64.</summary>
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");

    /// <summary><c>MF_MT_FRAME_RATE</c>: numerator in the upper and denominator in the lower 32 bits of a UINT64.</summary>
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");

    /// <summary><c>MF_MT_YUV_MATRIX</c>: a UINT32 <c>MFVideoTransferMatrix</c>.</summary>
    public static readonly Guid YuvMatrix = new("3e23d450-2c75-4d25-a00e-b91670d12327");

    /// <summary><c>MF_MT_VIDEO_NOMINAL_RANGE</c>: a UINT32 <c>MFNominalRange</c>.</summary>
    public static readonly Guid VideoNominalRange = new("c21b8ee5-b956-4071-8daf-325edf5cab11");

    /// <summary><c>MF_MT_DEFAULT_STRIDE</c>: a UINT32 holding a signed stride in bytes.</summary>
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
}

/// <summary>
/// Major types of media (<c>MFMediaType_*</c>).
/// </summary>
public static class MediaTypeGuids
{
    /// <summary><c>MFMediaType_Video</c>, the four-character code 'vids'.</summary>
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

/// <summary>
/// Video subtypes (<c>MFVideoFormat_*</c>): a four-character code or a Direct3D format number in the
/// first field of the base GUID <c>XXXXXXXX-0000-0010-8000-00AA00389B71</c>.
/// </summary>
public static class VideoFormatGuids
{
    public static readonly Guid NV12 = FromCode(0x3231564E);   // 'NV12'
    public static readonly Guid YUY2 = FromCode(0x32595559);   // 'YUY2'
    public static readonly Guid Uyvy = FromCode(0x59565955);   // 'UYVY'
    public static readonly Guid I420 = FromCode(0x30323449);   // 'I420'
    public static readonly Guid Iyuv = FromCode(0x56555949);   // 'IYUV'
    public static readonly Guid Yv12 = FromCode(0x32315659);   // 'YV12'
    public static readonly Guid Mjpg = FromCode(0x47504A4D);   // 'MJPG'
    public static readonly Guid Rgb24 = FromCode(20);          // D3DFMT_R8G8B8
    public static readonly Guid Rgb32 = FromCode(22);          // D3DFMT_X8R8G8B8
    public static readonly Guid Argb32 = FromCode(21);         // D3DFMT_A8R8G8B8

    /// <summary>
    /// The subtype whose first field is <paramref name="code"/>.
    /// </summary>
    private static Guid FromCode(uint code) =>
        new(code, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);
}

/// <summary>
/// Attribute keys of a capture device (<c>MF_DEVSOURCE_ATTRIBUTE_*</c>).
/// </summary>
public static class CaptureDeviceAttributeKeys
{
    /// <summary><c>MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE</c>: a GUID naming the kind of device.</summary>
    public static readonly Guid SourceType = new("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3");

    /// <summary><c>MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID</c>: the kind that is a video camera.</summary>
    public static readonly Guid SourceTypeVidcap = new("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");

    /// <summary><c>MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK</c>: a string naming one camera.</summary>
    public static readonly Guid SourceTypeVidcapSymbolicLink = new("58f0aad8-22bf-4f8a-bb3d-d2c4978c6e2f");

    /// <summary><c>MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME</c>: the device's display name.</summary>
    public static readonly Guid FriendlyName = new("60d0e559-52f8-4fa2-bbce-acdb34a8ec01");
}

/// <summary>
/// Attribute keys that configure a source reader (<c>MF_SOURCE_READER_*</c>).
/// </summary>
public static class SourceReaderAttributeKeys
{
    /// <summary><c>MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING</c>: a UINT32, nonzero to let the reader convert video.</summary>
    public static readonly Guid EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
}
