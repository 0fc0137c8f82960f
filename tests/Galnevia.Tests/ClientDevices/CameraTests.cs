using Galnevia.Client.Devices.Camera;
using Galnevia.Media;
using Galnevia.Protocol.Session;
using Vortice.MediaFoundation;

namespace Galnevia.Tests.ClientDevices;

/// <summary>Colour conversion, the camera over a made-up backend, and the camera list over the stand-in.</summary>
public sealed class CameraTests
{
    [Theory]
    // Video-range BT.601: black, white and grey sit at 16, 235 and the middle.
    [InlineData((int)YuvMatrix.Bt601, false, 16, 128, 128, 0, 0, 0)]
    [InlineData((int)YuvMatrix.Bt601, false, 235, 128, 128, 255, 255, 255)]
    [InlineData((int)YuvMatrix.Bt601, true, 128, 128, 128, 128, 128, 128)]
    // Full-range red as BT.709 writes it, and the same bytes read as BT.601 come out another colour.
    [InlineData((int)YuvMatrix.Bt709, true, 54, 99, 255, 254, 0, 1)]
    [InlineData((int)YuvMatrix.Bt601, true, 54, 99, 255, 232, 0, 3)]
    public void Yuv_turns_into_the_colour_its_matrix_and_range_say(
        int matrix, bool fullRange, byte y, byte u, byte v, int red, int green, int blue)
    {
        // A 2x2 NV12 picture: four luma bytes, then one blue and one red chroma byte.
        byte[] nv12 = [y, y, y, y, u, v];
        var bgra = new byte[16];

        PixelConversion.ToBgra(new PictureLayout(CameraPixelFormat.Nv12, 2, 2, 2, ColorSpace: new YuvColorSpace((YuvMatrix)matrix, fullRange)),
            nv12, bgra, 8);

        Assert.InRange(bgra[2], red - 1, red + 1);
        Assert.InRange(bgra[1], green - 1, green + 1);
        Assert.InRange(bgra[0], blue - 1, blue + 1);
        Assert.Equal(255, bgra[15]);
    }

    [Fact]
    public void Planar_order_packed_order_and_bottom_up_rows_are_read_as_their_formats_say()
    {
        var space = new YuvColorSpace(YuvMatrix.Bt601, true);
        // I420 puts blue chroma first, YV12 red; the same bytes give red in one and blue in the other.
        byte[] planar = [76, 76, 76, 76, 85, 255];
        var i420 = Convert(new PictureLayout(CameraPixelFormat.I420, 2, 2, 2, ColorSpace: space), planar);
        var yv12 = Convert(new PictureLayout(CameraPixelFormat.Yv12, 2, 2, 2, ColorSpace: space), planar);
        Assert.True(i420[2] > 250 && i420[0] < 5, "I420 red");
        Assert.True(yv12[0] > 250 && yv12[2] < 20, "YV12 blue");

        // YUY2 runs Y U Y V, UYVY runs U Y V Y: one bright and one dark pixel either way.
        byte[] yuy2 = [255, 128, 0, 128, 255, 128, 0, 128];
        byte[] uyvy = [128, 255, 128, 0, 128, 255, 128, 0];
        Assert.Equal(Convert(new PictureLayout(CameraPixelFormat.Yuy2, 2, 2, 4, ColorSpace: space), yuy2),
            Convert(new PictureLayout(CameraPixelFormat.Uyvy, 2, 2, 4, ColorSpace: space), uyvy));

        // A bottom-up RGB24 picture's first row in memory is the bottom row of the frame.
        byte[] rgb24 = [1, 2, 3, 1, 2, 3, 9, 8, 7, 9, 8, 7];
        Assert.Equal([9, 8, 7, 255], Convert(new PictureLayout(CameraPixelFormat.Rgb24, 2, 2, 6, BottomUp: true), rgb24)[..4]);

        Assert.Throws<ArgumentException>(() => Convert(new PictureLayout(CameraPixelFormat.Nv12, 2, 2, 2), planar[..5]));
        Assert.Throws<ArgumentException>(() => Convert(new PictureLayout(CameraPixelFormat.Mjpg, 2, 2, 2), planar));
    }

    [Theory]
    [InlineData(0u, 0u, 480, false, (int)YuvMatrix.Bt601, false)]
    [InlineData(0u, 0u, 720, false, (int)YuvMatrix.Bt709, false)]
    [InlineData(0u, 0u, 1080, true, (int)YuvMatrix.Bt601, true)]
    [InlineData(4u, 2u, 480, true, (int)YuvMatrix.Bt2020, false)]
    public void A_media_type_names_its_colours_or_they_are_assumed_from_its_size(
        uint matrix, uint range, int height, bool compressed, int expectedMatrix, bool expectedFull)
    {
        using var type = MediaFactory.MFCreateMediaType();
        if (matrix != 0)
            type.Set(MediaTypeAttributeKeys.YuvMatrix, matrix).CheckError();
        if (range != 0)
            type.Set(MediaTypeAttributeKeys.VideoNominalRange, range).CheckError();

        Assert.Equal(new YuvColorSpace((YuvMatrix)expectedMatrix, expectedFull), MediaFoundationCameraBackend.ColorOf(type, height, compressed));
    }

    [Fact]
    public void The_camera_opens_the_nearest_native_mode_thins_it_to_the_rate_asked_and_scales_to_the_size_asked()
    {
        // 640x480 at 30 is asked; the camera only has 1280x720 at 60 and a mode nothing can read.
        var backend = new Backend([new(1280, 720, CameraPixelFormat.Nv12, 60, "NV12", 0), new(640, 480, CameraPixelFormat.Other, 30, "H264", 1)]);
        using var camera = new WindowsCamera(backend, "cam", "Front", []);
        var frames = new List<VideoFrame>();
        var read = new TaskCompletionSource<IReadOnlyList<NativeCameraMode>>();
        camera.ModesRead += modes => read.TrySetResult(modes);

        Assert.Contains(new CameraMode(640, 480, 30), camera.Modes);
        camera.Start(new CameraMode(640, 480, 30), frame => { lock (frames) frames.Add(frame); });
        Assert.True(backend.Finished.Wait(TimeSpan.FromSeconds(5)));
        camera.Stop();

        Assert.Equal(2, read.Task.Result.Count);
        Assert.Equal(new NativeCameraMode(1280, 720, CameraPixelFormat.Nv12, 60, "NV12", 0), backend.OpenedMode);
        // Twenty pictures 1/60 s apart make ten frames at 30, each the size asked and the picture's grey.
        Assert.Equal(10, frames.Count);
        Assert.All(frames, frame => Assert.Equal((640, 480), (frame.Width, frame.Height)));
        Assert.Equal(new byte[] { 128, 128, 128, 255 }, frames[0].GetRow(479)[^4..].ToArray());
    }

    [Fact]
    public void A_camera_with_nothing_to_open_fails_once_in_words()
    {
        var backend = new Backend([new(640, 480, CameraPixelFormat.Other, 30, "H264", 0)]);
        using var camera = new WindowsCamera(backend, "cam", "Front", null);
        var failed = new TaskCompletionSource<string>();
        camera.Failed += text => failed.TrySetResult(text);

        camera.Start(new CameraMode(1280, 720, 30), _ => { });

        Assert.True(failed.Task.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal("the camera has no picture size that can be used", failed.Task.Result);
    }

    [Fact]
    public void The_Windows_camera_list_leaves_out_the_Galnevia_camera_and_a_missing_camera_fails_as_unplugged()
    {
        var backend = new Backend([]) { Devices = [new("a", "Front"), new("b", "Galnevia Camera", IsGalneviaCamera: true)] };
        Assert.Equal([new CameraEntry("a", "Front")], CameraCatalog.Names(backend));

        // The stand-in for Media Foundation has no camera at all.
        Assert.Empty(CameraCatalog.Names());
        using var camera = WindowsCamera.ForCamera(@"\\?\usb#vid_0000", "Gone", null);
        var failed = new TaskCompletionSource<string>();
        camera.Failed += text => failed.TrySetResult(text);
        camera.Start(camera.Modes[0], _ => { });
        Assert.True(failed.Task.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal("the camera was unplugged or switched off (error 0x80070002)", failed.Task.Result);
    }

    private static byte[] Convert(PictureLayout layout, byte[] source)
    {
        var bgra = new byte[layout.Width * layout.Height * 4];
        PixelConversion.ToBgra(layout, source, bgra, layout.Width * 4);
        return bgra;
    }

    /// <summary>A camera backend made up for the device: twenty grey NV12 pictures 1/60 s apart, then it waits to be aborted.</summary>
    private sealed class Backend(IReadOnlyList<NativeCameraMode> modes) : ICameraBackend
    {
        public IReadOnlyList<CameraDevice> Devices { get; init; } = [];
        public NativeCameraMode? OpenedMode { get; private set; }
        public ManualResetEventSlim Finished { get; } = new();

        public IReadOnlyList<CameraDevice> ListDevices() => Devices;
        public IReadOnlyList<NativeCameraMode> ReadModes(string id) => modes;
        public bool IsGalneviaCamera(string id, string name) => false;

        public ICameraSource Open(string id, NativeCameraMode mode)
        {
            OpenedMode = mode;
            return new Source(mode, Finished);
        }
    }

    private sealed class Source(NativeCameraMode mode, ManualResetEventSlim finished) : ICameraSource
    {
        private readonly ManualResetEventSlim _aborted = new();
        private int _read;

        public ICameraPicture ReadPicture()
        {
            if (_read++ < 20)
                return new Picture(mode, 1_000_000 + _read * 166_667L);
            finished.Set();
            _aborted.Wait();
            throw new OperationCanceledException();
        }

        public void Abort() => _aborted.Set();
        public void Dispose() { }
    }

    private sealed class Picture(NativeCameraMode mode, long stamp) : ICameraPicture
    {
        private readonly byte[] _bytes = Enumerable.Repeat((byte)128, mode.Width * mode.Height * 3 / 2).ToArray();
        public PictureLayout Layout => new(mode.Format, mode.Width, mode.Height, mode.Width, ColorSpace: new YuvColorSpace(YuvMatrix.Bt601, true));
        public ReadOnlySpan<byte> Data => _bytes;
        public long TimestampTicks => stamp;
        public void Dispose() { }
    }
}
