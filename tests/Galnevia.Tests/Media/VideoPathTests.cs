/*
 * Tests cover the synthetic marker frame, the BGRA to YUV band converter and the ChangedBands that
 * limit it, and H.264 Annex B and AVCC parameter-set parsing and summaries. They also cover the
 * stream dump file format, the FFmpeg encoder candidate order and the FFmpeg loader's error. Most
 * tests build hand-made NAL units from AnnexB and check exact bytes or counts.
 */
using Galnevia.Media;

namespace Galnevia.Tests.Media;

public class VideoPathTests
{
    /// <summary>
    /// 333x201 has odd sides, so the marker must fit sizes that do not split evenly.
    /// </summary>
    [Theory]
    [InlineData(160, 96)]
    [InlineData(333, 201)]
    [InlineData(1920, 1080)]
    public void SyntheticMarkerReadsBackWhatWasRendered(int width, int height)
    {
        using var frame = VideoFrame.Create(width, height);
        var info = new SyntheticFrameInfo(3, 123_456_789, 1_700_000_000_123);
        SyntheticFrame.Render(frame, info);

        Assert.True(SyntheticFrame.TryRead(frame, out var read));
        Assert.Equal(info, read);
        // Every pixel of the picture is painted: a rented frame's old bytes never show through.
        for (var y = 0; y < height; y++)
        {
            var row = frame.GetRow(y);
            // Pixels are BGRA, so every fourth byte from index 3 is alpha, and each one must be
            // opaque.
            for (var x = 3; x < row.Length; x += 4) Assert.Equal(0xFF, row[x]);
        }
    }

    [Fact]
    public void SyntheticMarkerWithADamagedCellIsNotRead()
    {
        using var frame = VideoFrame.Create(320, 180);
        SyntheticFrame.Render(frame, new SyntheticFrameInfo(1, 7, 99));
        // The first cell of the grid (20x20 here) turned to its opposite.
        var lit = frame.GetRow(10)[40] > 127;
        // The first 80 bytes are 20 pixels, so 20 rows of them cover exactly that cell.
        for (var y = 0; y < 20; y++) frame.GetRow(y)[..80].Fill(lit ? (byte)0 : (byte)255);

        Assert.False(SyntheticFrame.TryRead(frame, out _));
        // The overload taking a width and height fails on the damaged frame as well.
        Assert.False(SyntheticFrame.TryRead(frame, 640, 180, out _));
    }

    /// <summary>
    /// The expected values are limited-range BT.709: white is Y 235, black is Y 16, and grey has
    /// chroma at 128.
    /// </summary>
    [Theory]
    [InlineData(255, 255, 255, 235, 128, 128)]
    [InlineData(0, 0, 0, 16, 128, 128)]
    [InlineData(255, 0, 0, 63, 102, 240)]
    [InlineData(0, 0, 255, 32, 241, 118)]
    public unsafe void BandConverterWritesLimitedRangeBt709(byte r, byte g, byte b, byte y, byte u, byte v)
    {
        // This is a uniform 4x2 BGRA image with a 16-byte stride.
        var bgra = Enumerable.Range(0, 4 * 2 * 4).Select(i => (i % 4) switch { 0 => b, 1 => g, 2 => r, _ => (byte)255 }).ToArray();
        // Chroma is halved both ways, so a 4x2 picture has 8 luma bytes and 2 each of U and V.
        // NV12 interleaves those 4 chroma bytes.
        var i420 = new byte[8 + 2 + 2];
        var nv12 = new byte[8 + 4];
        fixed (byte* source = bgra)
        fixed (byte* planar = i420)
        fixed (byte* interleaved = nv12)
        {
            using var separate = new BandColorConverter(4, 2, nv12: false, threads: 1);
            // Convert returns the rows written, both picture rows here since no bands are given.
            Assert.Equal(2, separate.Convert(source, 16, planar, 4, planar + 8, 2, planar + 10, 2, null));
            using var joined = new BandColorConverter(4, 2, nv12: true, threads: 1);
            Assert.Equal(2, joined.Convert(source, 16, interleaved, 4, interleaved + 8, 4, null, 0, null));
        }
        Assert.Equal([y, y, y, y, y, y, y, y, u, u, v, v], i420);
        Assert.Equal([y, y, y, y, y, y, y, y, u, v, u, v], nv12);
    }

    [Fact]
    public unsafe void BandConverterWritesOnlyTheMarkedBands()
    {
        const int width = 8, height = 48;
        var bgra = new byte[width * 4 * height];
        Array.Fill(bgra, (byte)255);
        var luma = new byte[width * height];
        var chroma = new byte[width * height / 2];
        // Bands here are 16 rows high, so 48 rows give 3 bands. Mark(2, 4) marks band 0 and
        // Mark(47, 48) marks band 2.
        var bands = new ChangedBands(height);
        bands.Mark(2, 4);
        bands.Mark(47, 48);
        int written;
        fixed (byte* source = bgra)
        fixed (byte* y = luma)
        fixed (byte* uv = chroma)
        {
            using var converter = new BandColorConverter(width, height, nv12: true, threads: 2);
            written = converter.Convert(source, width * 4, y, width, uv, width, null, 0, bands);
        }

        // The two marked bands make 32 rows. Band 1 (rows 16 to 31) keeps its zero bytes, and so
        // do chroma rows 8 to 15.
        Assert.Equal(32, written);
        for (var row = 0; row < height; row++)
            Assert.All(luma.AsSpan(row * width, width).ToArray(), value => Assert.Equal(row is < 16 or >= 32 ? 235 : 0, value));
        for (var row = 0; row < height / 2; row++)
            Assert.All(chroma.AsSpan(row * width, width).ToArray(), value => Assert.Equal(row is < 8 or >= 16 ? 128 : 0, value));
    }

    [Fact]
    public void ChangedBandsCountTheirClears()
    {
        var bands = new ChangedBands(40);
        bands.Mark(15, 17);
        // 40 rows make 3 bands. Rows 15 and 16 cross the edge at 16, so bands 0 and 1 are marked.
        Assert.Equal([true, true, false], Enumerable.Range(0, bands.Count).Select(bands.IsMarked));

        bands.Clear();
        Assert.Equal(1, bands.Clears);
        Assert.False(bands.IsMarked(0));
        // Row 41 lies past the 40 rows the bands were made for.
        Assert.Throws<ArgumentOutOfRangeException>(() => bands.Mark(30, 41));
        // Bands made for 40 rows do not fit a frame 30 rows high.
        Assert.Throws<ArgumentException>(() => VideoFrame.Borrow(new byte[64 * 30], 16, 30, 64, 0, bands));
    }

    [Fact]
    public void AccessUnitSummaryTellsKeyframeSlicesAndSize()
    {
        // 120x68 macroblocks are 1920x1088 pixels. A bottom crop of 4 in 2-row units takes off 8
        // rows, leaving 1080.
        var sps = AnnexB.Sps(120, 68, 4);
        var keyframe = StreamDump.Inspect(AnnexB.Unit(sps, AnnexB.Pps, AnnexB.IdrSlice, AnnexB.IdrSlice));
        // With no SPS in the unit the size stays 0x0. Both slices are counted.
        var delta = StreamDump.Inspect(AnnexB.Unit(AnnexB.DeltaSlice, AnnexB.IdrSlice));
        // A cut SPS yields no size, but the IDR slice still marks a keyframe.
        var cut = StreamDump.Inspect(AnnexB.Unit(sps[..6], AnnexB.IdrSlice));

        Assert.Equal(new AccessUnitSummary(true, 2, 1920, 1080), keyframe);
        Assert.Equal(new AccessUnitSummary(false, 2, 0, 0), delta);
        Assert.Equal(new AccessUnitSummary(true, 1, 0, 0), cut);
    }

    [Fact]
    public void ParameterSetsComeFromAnnexBAndFromAvcc()
    {
        var sps = AnnexB.Sps(40, 23, 0);
        var expected = AnnexB.Unit(sps, AnnexB.Pps);
        // This is an AVC decoder configuration record: version 1, profile, compatibility and level
        // copied from the SPS, 0xFF for 4-byte lengths, 0xE1 for one SPS, then each set behind a
        // 16-bit length.
        byte[] avcc = [1, sps[1], sps[2], sps[3], 0xFF, 0xE1, 0, (byte)sps.Length, .. sps, 1, 0, (byte)AnnexB.Pps.Length, .. AnnexB.Pps];

        Assert.Equal(expected, H264AnnexB.ExtractParameterSets(AnnexB.Unit(sps, AnnexB.Pps, AnnexB.IdrSlice)));
        Assert.Equal(expected, H264AnnexB.ParametersFromExtradata(avcc));
        // A PPS after the slice is not accepted, so nothing is extracted.
        Assert.Null(H264AnnexB.ExtractParameterSets(AnnexB.Unit(sps, AnnexB.IdrSlice, AnnexB.Pps)));
        // With two bytes cut off, the PPS runs past the end of the record.
        Assert.Null(H264AnnexB.ParametersFromExtradata(avcc[..^2]));
    }

    [Fact]
    public void StreamDumpReadsBackAndEndsCleanlyWhenCutShort()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + StreamDump.Extension);
        try
        {
            var header = new StreamDumpHeader(1280, 720, 60, StreamDumpFlags.Slices | StreamDumpFlags.IntraRefresh, 4, "libopenh264");
            using (var writer = new StreamDumpWriter(File.Create(path), header))
            {
                writer.Write(AnnexB.Unit(AnnexB.IdrSlice), 10, true);
                // Giving a new size on this record is what sets ChangesSize on it.
                writer.Write(AnnexB.Unit(AnnexB.DeltaSlice), 20, false, 1920, 1080);
            }
            var whole = StreamDump.ReadAll(path);
            // Cutting 3 bytes breaks the last record; the reader keeps the whole first record and
            // flags the file as truncated.
            using (var file = File.OpenWrite(path)) file.SetLength(file.Length - 3);
            var cut = StreamDump.ReadAll(path);

            Assert.Equal(header, whole.Header);
            Assert.False(whole.IsTruncated);
            Assert.Equal([false, true], whole.Records.Select(r => r.ChangesSize));
            Assert.Equal(AnnexB.Unit(AnnexB.DeltaSlice), whole.Records[1].Data);
            Assert.True(cut.IsTruncated);
            Assert.Single(cut.Records);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void CandidatesPutThePreferredAndTheCardsEncoderFirst()
    {
        // The preferred name is matched with spaces trimmed and case ignored. The card vendor id
        // set here brings h264_nvenc in right after it.
        var options = new VideoEncoderOptions(1280, 720, PreferredEncoder: " LIBOPENH264 ") { CardVendorId = 0x10DE };
        var order = FfmpegH264Encoder.CandidateOrder(options);

        Assert.Equal(["libopenh264", "h264_nvenc"], order.Take(2));
        Assert.Equal(order.Count, order.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        // Reordering drops no candidate and adds none; the list is the automatic order rearranged.
        Assert.Equal(FfmpegH264Encoder.AutomaticOrder.Count, order.Count);
    }

    [Fact]
    public void LoaderNamesEveryMissingLibrary()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The directory is empty, so the error must name all four libraries, not just the
            // first one missing.
            var error = Assert.Throws<FfmpegLoadException>(() => FfmpegLoader.Load(directory));
            foreach (var library in new[] { "avutil", "swresample", "avcodec", "swscale" })
                Assert.Contains(library, error.Message);
        }
        finally
        {
            Directory.Delete(directory);
        }
    }
}
