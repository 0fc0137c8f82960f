/*
 * Opens a camera through a caller-supplied factory, binds a source reader to it, settles on one of
 * its native formats, and then hands out one picture for each ReadPicture call. OpenCore creates
 * the platform scope, the camera and the reader in that order. It lets the mode be fixed or chosen
 * from the reader's listing, and has Configure set it (asking for NV12 in place of a compressed
 * format) before the video stream is selected; any failure unwinds everything already created.
 * Each read turns a sample into a picture through the current PictureShape, which is read again
 * when the stream reports a type change. ReadPicture, Abort and Dispose share _gate, which guards
 * the closed, aborted and read-begun flags. This lets Abort fail a waiting read from another
 * thread without ever touching a camera that Dispose has begun releasing.
 */
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace Galnevia.Client.Devices.Camera;

/// <summary>A camera that is turned on.</summary>
///
/// <remarks>
/// <para>
/// <see cref="Abort"/> may be called from another thread while <see cref="IMFSourceReader.ReadSample"/> is
/// waiting for a picture.
/// </para>
/// <para>
/// Whatever is turned into this has already accepted <see cref="IMFSourceReader.SetCurrentMediaType"/> for
/// the format asked for, or the camera was refused.
/// </para>
/// </remarks>
internal sealed class MediaFoundationSource : ICameraSource
{
    /// <summary>What a picture's bytes amount to.</summary>
    ///
    /// <param name="Format">How the bytes are arranged.</param>
    /// <param name="Width">How many pixels wide the picture is.</param>
    /// <param name="Height">How many pixels high it is.</param>
    /// <param name="Stride">How many bytes one row takes.</param>
    /// <param name="Color">
    /// The matrix its colours were written with. A camera decides this and does not say, so it is worked out
    /// from the size instead.
    /// </param>
    internal readonly record struct PictureShape(
        CameraPixelFormat Format,
        int Width,
        int Height,
        int Stride,
        YuvColorSpace Color);

    /// <summary>Every stream of a reader, as Media Foundation counts them.</summary>
    private const int AllStreams = -2;

    /// <summary>Keeps Media Foundation up while this camera is.</summary>
    private readonly MediaFoundationScope _platform;

    /// <summary>The camera itself.</summary>
    private readonly IMFMediaSource _source;

    /// <summary>What reads it, and what the driver was asked to produce.</summary>
    private readonly IMFSourceReader _reader;

    /// <summary>Guards the rest of this instance's state.</summary>
    private readonly object _gate = new();

    /// <summary>
    /// What a readable picture's bytes amount to, as reported rather than as requested.
    /// </summary>
    private PictureShape _shape;

    /// <summary><see langword="true"/> once <see cref="Dispose"/> has been entered.</summary>
    private bool _closed;

    /// <summary>
    /// <see langword="true"/> once someone said this camera will not be read, which
    /// lets the reading thread that is still starting give up.
    /// </summary>
    private bool _aborted;

    /// <summary><see langword="true"/> once someone is waiting for a picture.</summary>
    ///
    /// <remarks>
    /// Until then there is nothing to disturb, and disturbing anyway would keep that thread from the camera
    /// until it noticed.
    /// </remarks>
    private bool _readBegun;

    /// <summary>How many aborts have been asked for, to choose which of the two ways the next one takes.</summary>
    private int _aborts;

    /// <summary>Takes over a camera that is reading.</summary>
    ///
    /// <param name="platform">Keeps Media Foundation up for as long as this object is alive.</param>
    /// <param name="source">The camera itself, shut down once this is disposed.</param>
    /// <param name="reader">What reads what the camera produces.</param>
    /// <param name="shape">What the format that was set says about the pictures.</param>
    private MediaFoundationSource(MediaFoundationScope platform, IMFMediaSource source, IMFSourceReader reader, PictureShape shape)
    {
        // From here this instance owns all four. Dispose releases them as reader, then camera,
        // then platform scope, the same order OpenCore's failure path uses.
        _platform = platform;
        _source = source;
        _reader = reader;
        _shape = shape;
    }

    /// <summary>
    /// Reads, and turns off, the one camera that read opened.
    /// </summary>
    ///
    /// <param name="createSource">Makes the camera the reader is bound to.</param>
    /// <param name="mode">The format to produce.</param>
    /// <returns>The camera, reading.</returns>
    ///
    /// <exception cref="InvalidOperationException">The camera cannot produce the format.</exception>
    /// <exception cref="SharpGenException">Media Foundation refused.</exception>
    public static MediaFoundationSource Open(Func<IMFMediaSource> createSource, NativeCameraMode mode) =>
        OpenCore(createSource, _ => mode);

    /// <summary>Reads, and turns off, the one camera that read opened, asking it what to produce.</summary>
    ///
    /// <param name="createSource">Makes the camera the reader is bound to.</param>
    /// <param name="choose">
    /// What the camera offers, in the order the driver lists it in, for which exact format to produce.
    /// </param>
    /// <returns>The camera, reading.</returns>
    ///
    /// <exception cref="ArgumentNullException"><paramref name="choose"/> is <see langword="null"/>.</exception>
    ///
    /// <exception cref="InvalidOperationException">The camera cannot produce the format chosen.</exception>
    ///
    /// <exception cref="SharpGenException">Media Foundation refused.</exception>
    public static MediaFoundationSource Open(Func<IMFMediaSource> createSource, Func<IReadOnlyList<NativeCameraMode>, NativeCameraMode> choose)
    {
        // Checked before OpenCore so that a null chooser fails before any camera or reader has
        // been created.
        ArgumentNullException.ThrowIfNull(choose);
        // The chooser runs inside OpenCore's try, once the reader exists, so a chooser that throws
        // still has the camera, reader and scope released behind it.
        return OpenCore(createSource, reader => choose(MediaFoundationCameraBackend.ReadModesOf(reader)));
    }

    /// <summary>
    /// Reads, and turns off, the one camera that read opened.
    /// </summary>
    ///
    /// <param name="createSource">Makes the camera the reader is bound to.</param>
    /// <param name="modeOf">What to produce, now that the camera's formats are known.</param>
    /// <returns>The camera, reading.</returns>
    ///
    /// <exception cref="SharpGenException">Media Foundation refused.</exception>
    private static MediaFoundationSource OpenCore(Func<IMFMediaSource> createSource, Func<IMFSourceReader, NativeCameraMode> modeOf)
    {
        // Entered outside the try: if this throws, nothing else exists yet. Every later failure
        // reaches the catch, which disposes it last.
        MediaFoundationScope platform = MediaFoundationScope.Enter();
        IMFMediaSource? source = null;
        IMFSourceReader? reader = null;
        try
        {
            // The camera first, the reader bound to it, and only then the format: the format is asked of the
            // reader, because what the camera makes can only be tried on it.
            source = createSource();
            reader = MediaFoundationCameraBackend.CreateReader(source);

            // Either the fixed mode or the caller's choice from the reader's listing. A throw from
            // the chooser lands in the catch like any Media Foundation failure.
            NativeCameraMode mode = modeOf(reader);
            PictureShape shape = Configure(reader, mode);

            // After the type, never before: a reader starts out with no stream selected at all.
            reader.SetStreamSelection(MediaFoundationCameraBackend.VideoStream, true);

            // Ownership passes to the new instance here, so the catch below only ever sees objects
            // that nobody else holds.
            return new MediaFoundationSource(platform, source, reader, shape);
        }
        catch
        {
            // These may never have been streaming; shutting the camera down is asked for anyway.
            ShutDown(source);

            // Null-conditional because createSource or CreateReader may have thrown before
            // assigning. Released in the reverse of creation, with the scope last so the platform
            // stays up while the others go.
            reader?.Dispose();
            source?.Dispose();
            platform.Dispose();
            // A bare throw keeps the original exception and its stack for the caller.
            throw;
        }
    }

    /// <inheritdoc/>
    ///
    /// <exception cref="InvalidOperationException">The camera reported an error rather than a picture.</exception>
    ///
    /// <exception cref="EndOfStreamException">The camera ended its stream.</exception>
    ///
    /// <exception cref="OperationCanceledException">The camera had been aborted before it was read.</exception>
    public ICameraPicture? ReadPicture()
    {
        // The lock covers only the flag check, never ReadSample itself, so Abort can take the gate
        // while this thread is blocked in the read.
        lock (_gate)
        {
            // Someone asked for this camera to no longer be read before it was ever read, so nothing was
            // disturbed then; starting now would wait on a camera nobody wants any more.
            if (_aborted && !_readBegun)
                throw new OperationCanceledException("the camera was aborted before it was read");

            // Set before the lock is released: an Abort that takes the gate after this point sees
            // a read in progress and disturbs it rather than merely flagging it.
            _readBegun = true;
        }

        // Blocks until a sample, a stream event or a failure. The stream index is discarded
        // because only the video stream is ever selected.
        IMFSample? sample = _reader.ReadSample(
            MediaFoundationCameraBackend.VideoStream,
            SourceReaderControlFlag.None,
            out int _,
            out SourceReaderFlag flags,
            out long stamp);

        try
        {
            // Error is tested before end-of-stream, and both are tested before the sample is
            // handed on, so the finally still releases any sample that came with them.
            if ((flags & SourceReaderFlag.Error) != 0)
                throw new InvalidOperationException("the camera reported an error");

            if ((flags & SourceReaderFlag.EndOfStream) != 0)
                throw new EndOfStreamException("the camera ended its stream");

            // The camera is allowed to change its type; when it says so, the new pictures are read by the
            // type it now reports.
            if ((flags & (SourceReaderFlag.NativeMediaTypeChanged | SourceReaderFlag.CurrentMediaTypeChanged)) != 0)
                _shape = ReadShape(_reader, _shape.Color);

            // No sample with all of that said is a stream event, which is not a picture.
            if (sample is null)
                return null;

            // Moving the sample to a local and nulling the original stops the finally from
            // disposing what MediaFoundationPicture.Read now holds.
            IMFSample owned = sample;
            sample = null;
            return MediaFoundationPicture.Read(owned, _shape, stamp);
        }
        finally
        {
            // Once, rather than unconditionally: a failure before the sample was taken over still owns it, and
            // nothing else would release it.
            sample?.Dispose();
        }
    }

    /// <inheritdoc/>
    ///
    /// <remarks>
    /// <para>
    /// <see cref="IMFSourceReader.ReadSample"/> has no deadline to give it. This fails the outstanding
    /// read instead, alternating from one call to the next between stopping the camera and turning every
    /// stream of the reader off, so that a caller who asks again gets the other of the two.
    /// </para>
    /// <para>
    /// A reader that has not read yet is not touched: that is what keeps the reading thread free to give up
    /// when it does start rather than waiting for the camera to be turned off.
    /// </para>
    /// </remarks>
    ///
    /// <seealso href="https://learn.microsoft.com/windows/win32/api/mfreadwrite/nf-mfreadwrite-imfsourcereader-readsample">IMFSourceReader::ReadSample</seealso>
    /// <seealso href="https://learn.microsoft.com/windows/win32/api/mfreadwrite/nf-mfreadwrite-imfsourcereader-setstreamselection">IMFSourceReader::SetStreamSelection</seealso>
    public void Abort()
    {
        // Shares the gate with Dispose, which sets _closed under it before releasing anything.
        // Abort therefore either finishes before disposal starts or returns here without touching
        // the camera.
        lock (_gate)
        {
            if (_closed)
                return;

            // Recorded even when no read has begun, so the next ReadPicture throws
            // OperationCanceledException instead of waiting.
            _aborted = true;

            // A reading that has not begun is refused when it does begin, so there is nothing to disturb yet.
            if (!_readBegun)
                return;

            try
            {
                // The two mechanisms deliberately alternate, so that a call that did not get the read to fail
                // is followed by one that tries the other way.
                switch (_aborts++ % 2)
                {
                    // Stopping the camera itself rather than the reader.
                    case 0:
                        // Tells the driver to stop.
                        _source.Stop();
                        break;
                    default:
                        // Turns off every stream, which fails the read that waits on them.
                        _reader.SetStreamSelection(AllStreams, false);
                        break;
                }
            }
            catch (SharpGenException)
            {
                // Stopping a camera that already failed is not an error: it is the state this call wanted to
                // reach, and a caller that cannot usefully say it has failed is what uses this.
            }
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Makes Dispose idempotent: a second call finds _closed and returns without releasing
        // anything twice.
        lock (_gate)
        {
            if (_closed)
                return;

            // Set before leaving the gate so that any Abort arriving later returns early.
            // Releasing happens outside the lock so that Abort is never kept waiting behind the
            // driver.
            _closed = true;
        }

        // This is only reached once nothing is using the camera; what it buys is the driver being told to let
        // it go now.
        ShutDown(_source);

        // Reader, then camera, then platform scope, mirroring OpenCore's cleanup.
        _reader.Dispose();
        _source.Dispose();
        _platform.Dispose();
    }

    /// <summary>Asks a camera to be turned off, if it still has one.</summary>
    ///
    /// <param name="source">The camera, or <see langword="null"/>.</param>
    private static void ShutDown(IMFMediaSource? source)
    {
        // Takes null so OpenCore's catch can call it before createSource has produced a camera.
        try
        {
            source?.Shutdown();
        }
        catch (SharpGenException)
        {
            // Turning off a camera that is already gone is what this is asking for anyway.
        }
    }

    /// <summary>
    /// Asks the driver to produce <paramref name="mode"/> rather than what it defaults to.
    /// </summary>
    ///
    /// <param name="reader">What is being read.</param>
    /// <param name="mode">What to produce.</param>
    /// <returns>What the driver reports producing.</returns>
    ///
    /// <exception cref="InvalidOperationException">
    /// The camera offers nothing like <paramref name="mode"/>, or is set to something other than it.
    /// </exception>
    ///
    /// <seealso href="https://learn.microsoft.com/windows/win32/api/mfreadwrite/nf-mfreadwrite-imfsourcereader-setcurrentmediatype">IMFSourceReader::SetCurrentMediaType</seealso>
    private static PictureShape Configure(IMFSourceReader reader, NativeCameraMode mode)
    {
        using IMFMediaType native = FindNativeType(reader, mode);

        // Decides both what the reader is asked for below and which format the shape read back
        // must report.
        bool compressed = CameraPixelFormats.IsCompressed(mode.Format);
        // Worked out from the native type before any type is set, then carried into every shape,
        // because ReadShape cannot recover it from the reader.
        YuvColorSpace color = MediaFoundationCameraBackend.ColorOf(native, mode.Height, compressed);

        // Only a reader that has the advanced interface can switch the camera itself to a native type.
        IMFSourceReaderEx? advanced = ((ComObject)reader).QueryInterfaceOrNull<IMFSourceReaderEx>();

        // Without the advanced interface, only SetCurrentMediaType below is tried.
        if (advanced is not null)
        {
            // The queried interface is a reference of its own, released here while the reader
            // stays open.
            using (advanced)
            {
                // The camera produces the native type chosen, rather than only the reader being told of it.
                advanced.SetNativeMediaType(
                    MediaFoundationCameraBackend.VideoStream,
                    native,
                    out _).CheckError();
            }
        }

        if (compressed)
        {
            // A picture in a compressed form cannot be converted on this side at all, so it is asked for as
            // NV12, at the size and frame rate of the native type.
            using IMFMediaType asNv12 = MediaFactory.MFCreateMediaType();

            // A bare video type naming only NV12; the reader must supply whatever decoding gets it
            // there.
            asNv12.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
            asNv12.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12).CheckError();

            // The size comes from mode, which FindNativeType has already matched exactly against
            // the native type.
            MediaFactory.MFSetAttributeSize(
                asNv12,
                MediaTypeAttributeKeys.FrameSize,
                (uint)mode.Width,
                (uint)mode.Height).CheckError();

            // A denominator of zero is raised to 1, so, for example, 30/0 is set as 30/1 and the
            // ratio is never a division by zero.
            MediaFactory.MFGetAttributeRatio(native, MediaTypeAttributeKeys.FrameRate, out uint num, out uint den);
            MediaFactory.MFSetAttributeRatio(asNv12, MediaTypeAttributeKeys.FrameRate, num, Math.Max(den, 1u))
                .CheckError();

            // Asked of the reader rather than the camera: the camera keeps producing the
            // compressed native type set above.
            reader.SetCurrentMediaType(MediaFoundationCameraBackend.VideoStream, asNv12);
        }
        else
        {
            // An uncompressed format is produced as the camera makes it, so the native type itself
            // is asked for.
            reader.SetCurrentMediaType(MediaFoundationCameraBackend.VideoStream, native);
        }

        // Read back from the reader rather than built from mode, so stride and any substitution by
        // the driver or decoder show up here.
        PictureShape shape = ReadShape(reader, color);

        // A driver or decoder that produced something else would have its pictures read from the wrong bytes.
        CameraPixelFormat expecting = compressed ? CameraPixelFormat.Nv12 : mode.Format;

        // For example, asking for 1280x720 of a compressed format passes only if the reader
        // reports 1280x720 NV12. Stride is not compared, since it is taken from what the reader
        // reports.
        if (shape.Format != expecting || shape.Width != mode.Width || shape.Height != mode.Height)
            throw new InvalidOperationException(
                $"the camera was asked for {mode.Width}x{mode.Height} {expecting} " +
                $"and is set to {shape.Width}x{shape.Height} {shape.Format}");

        // Never disposed here: a record of plain values.
        return shape;
    }

    /// <summary>The native type that <paramref name="mode"/> names.</summary>
    ///
    /// <param name="reader">What is being read.</param>
    /// <param name="mode">What to produce.</param>
    /// <returns>The type to ask the driver to produce it by; to be disposed.</returns>
    ///
    /// <remarks>
    /// <para>
    /// The format, the size, and of those the frame rate nearest the one asked for, which has to be within
    /// one frame per second of it.
    /// </para>
    /// </remarks>
    ///
    /// <exception cref="InvalidOperationException"><paramref name="mode"/> is not among what the camera produces.</exception>
    private static IMFMediaType FindNativeType(IMFSourceReader reader, NativeCameraMode mode)
    {
        // Holds at most one type: each replacement disposes the previous best, and the one left is
        // returned to the caller to dispose.
        IMFMediaType? best = null;
        // Starts above any real gap, so the first candidate matching size and format is always
        // taken.
        double gap = double.MaxValue;

        // End-of-types is the ordinary end of this listing, not an error.
        for (int index = 0; ; index++)
        {
            IMFMediaType type;
            try
            {
                // Indices are asked for in order until the reader says there are no more; any
                // other failure escapes.
                type = reader.GetNativeMediaType(MediaFoundationCameraBackend.VideoStream, index);
            }
            catch (SharpGenException e) when (MediaFoundationCameraBackend.IsEndOfTypes(e))
            {
                break;
            }

            NativeCameraMode candidate = MediaFoundationCameraBackend.Describe(type, index);

            // Compared on every listed type, but used only once size and format have matched.
            double offby = Math.Abs(candidate.FramesPerSecond - mode.FramesPerSecond);

            // Ties are rejected because the test is >=, so the earliest listed of equally close
            // rates wins. Asked for 30, a listing of 29.97 then 30 then 30 keeps the first 30.
            if (candidate.Width != mode.Width
                || candidate.Height != mode.Height
                || candidate.Format != mode.Format
                || offby >= gap)
            {
                // Every rejected type is released here, so only best stays alive past its
                // iteration.
                type.Dispose();
                continue;
            }

            // The previous best is released before the closer one takes its place.
            best?.Dispose();
            best = type;
            gap = offby;
        }

        // Within a fraction of a frame lets the driver's own rounding of the advertised rate stand; the
        // difference that would stop a match is a frame rate missing from the listing altogether.
        if (gap >= 1 || best is null)
        {
            best?.Dispose();
            throw new InvalidOperationException($"the camera does not offer {mode} any more");
        }

        // Ownership passes to the caller; Configure disposes it through its using.
        return best;
    }

    /// <summary>What the current stream's picture says about itself.</summary>
    ///
    /// <param name="reader">The reader.</param>
    /// <param name="color">The matrix to say it is written with, which the type cannot.</param>
    /// <returns>The picture's shape.</returns>
    private static PictureShape ReadShape(IMFSourceReader reader, YuvColorSpace color)
    {
        using IMFMediaType type = reader.GetCurrentMediaType(MediaFoundationCameraBackend.VideoStream);

        // FormatOf's second value is not needed for the shape and is discarded.
        Guid subtype = type.GetGUID(MediaTypeAttributeKeys.Subtype);
        (CameraPixelFormat format, _) = MediaFoundationCameraBackend.FormatOf(subtype);

        // Width and height come back unsigned and are clamped below before being narrowed.
        MediaFactory.MFGetAttributeSize(type, MediaTypeAttributeKeys.FrameSize, out uint width, out uint height);

        // Zero when the type carries no default stride. The unsigned value is cast, so a stride
        // stored as a negative 32-bit number comes back negative.
        int stride = (int)MediaFactory.MFGetAttributeUInt32(type, MediaTypeAttributeKeys.DefaultStride, 0);

        // The clamp keeps the narrowing from turning a huge unsigned size negative: 0x80000000
        // becomes int.MaxValue.
        return new PictureShape(format, (int)Math.Min(width, int.MaxValue), (int)Math.Min(height, int.MaxValue), stride, color);
    }
}
