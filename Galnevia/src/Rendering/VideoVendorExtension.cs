/*
 * Maps a GPU vendor ID to its upscaler mode and switches that mode on or off through a video
 * processor's driver-defined extension calls. Set builds vendor-specific payload structs on the
 * stack and passes their addresses and sizes. NVIDIA needs one stream call. Intel needs three
 * calls in a fixed order and stops at the first failure.
 */
using System.Runtime.InteropServices;
using Galnevia.Client.Core;
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace Galnevia.Client.Rendering;

internal static class VideoVendorExtension
{
    internal const uint NvidiaVendor = 0x10de;
    internal static readonly Guid NvidiaGuid = new("d43ce1b3-1f4b-48ac-baee-c3c25375e6f7");
    internal const uint IntelVendor = 0x8086;
    internal static readonly Guid IntelGuid = new("edd1d4b9-8659-4cbc-a4d6-9831a2163ac3");

    /// <summary>
    /// Unknown vendors give null, so there is no mode to request for them.
    /// </summary>
    internal static VideoUpscaler? ModeForVendor(uint vendor) => vendor switch
    {
        NvidiaVendor => VideoUpscaler.NvidiaVideoSr,
        IntelVendor => VideoUpscaler.IntelVideoSr,
        _ => null
    };

    /// <summary>
    /// Sequential layout keeps the fields in declared order, so the driver reads the bytes as
    /// declared and sizeof gives their exact size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NvidiaPayload
    {
        public uint Version;
        public uint Method;
        public uint Enable;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct IntelPayload
    {
        public uint Function;
        public nint Parameter;
    }

    /// <summary>
    /// Reports the driver's Result instead of throwing, so callers must check it.
    /// </summary>
    internal static unsafe Result Set(ID3D11VideoContext context,
        ID3D11VideoProcessor processor,
        VideoUpscaler mode,
        bool enabled)
    {
        if (mode == VideoUpscaler.NvidiaVideoSr)
        {
            var payload = new NvidiaPayload { Version = 1, Method = 2, Enable = enabled ? 1u : 0u };
            return context.VideoProcessorSetStreamExtension(
                processor, 0, NvidiaGuid, (uint)sizeof(NvidiaPayload), (nint)(&payload));
        }
        // Any other mode returns a fixed failure code without calling the processor.
        if (mode != VideoUpscaler.IntelVideoSr)
        {
            return new Result(unchecked((int)0x80004001));
        }
        // Both bits are set, giving the value 3.
        uint parameter = 2 | 1;
        // Parameter points at a stack local that is valid only until Set returns, so the driver
        // must read it during the call.
        var enableMode = new IntelPayload { Function = 0x01, Parameter = (nint)(&parameter) };
        var result = context.VideoProcessorSetOutputExtension(
            processor, IntelGuid, (uint)sizeof(IntelPayload), (nint)(&enableMode));
        if (result.Failure)
        {
            return result;
        }
        uint enable = enabled ? 1u : 0u;
        var togglePayload = new IntelPayload
        {
            Function = 0x20,
            Parameter = (nint)(&enable),
        };
        result = context.VideoProcessorSetOutputExtension(
            processor, IntelGuid, (uint)sizeof(IntelPayload), (nint)(&togglePayload));
        if (result.Failure)
        {
            return result;
        }
        // The value is 2 when enabling and 0 when disabling, and it is applied to stream 0, like
        // the NVIDIA path.
        uint mapping = enabled ? 2u : 0u;
        var mapPayload = new IntelPayload
        {
            Function = 0x37,
            Parameter = (nint)(&mapping),
        };
        return context.VideoProcessorSetStreamExtension(
            processor, 0, IntelGuid, (uint)sizeof(IntelPayload), (nint)(&mapPayload));
    }
}
