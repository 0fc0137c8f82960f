/*
 * Describes a decoded frame held in codec memory and keeps the surface behind it alive through a
 * reference count. The holder starts with one reference. Each further user must succeed at
 * TryAddReference and later call Release, and the last Release frees the surface, either with
 * av_frame_free or with the given release callback. The finalizer frees it if the count never
 * reaches zero.
 */
using System;
using System.Threading;
using FFmpeg.AutoGen;

namespace Galnevia.Media;

/// <summary>One decoded video frame as it is held by a codec's own video memory.</summary>
public readonly record struct VideoTexture(nint Texture, int ArraySlice, nint Device, VideoTextureFormat Format,
    int TextureWidth, int TextureHeight, int CropLeft, int CropTop, bool Bt601, bool FullRange, VideoTextureKind Kind = VideoTextureKind.Direct3D11);

/// <summary>The surface behind a frame handed out as a <see cref="VideoTexture"/>.</summary>
internal sealed class TextureHolder
{
    private readonly Action<nint>? _release;
    private nint _picture;
    /// <summary>
    /// Starts at one for the creator; once it reaches zero it never rises again.
    /// </summary>
    private int _references = 1;

    /// <summary>A libavcodec frame, released with <c>av_frame_free</c>.</summary>
    public unsafe TextureHolder(AVFrame* frame, VideoTexture description)
    {
        _picture = (nint)frame;
        Description = description;
    }

    /// <summary>A surface released with <paramref name="release"/> — the CoreVideo buffer of a VideoToolbox frame.</summary>
    public TextureHolder(nint picture, Action<nint> release, VideoTexture description)
    {
        ArgumentNullException.ThrowIfNull(release);

        _picture = picture;
        _release = release;
        Description = description;
    }

    ~TextureHolder() => Free();

    /// <summary>The surface.</summary>
    public VideoTexture Description { get; }

    /// <summary>The frame behind it, for the codec that made it; <c>null</c> when built with a release callback.</summary>
    public unsafe AVFrame* Frame
        => _release is null ? (AVFrame*)Volatile.Read(in _picture) : null;

    public bool TryAddReference()
    {
        // A compare-and-swap loop rather than Increment, so a count already at zero is refused
        // instead of being raised back to one after the surface was freed.
        while (true)
        {
            var count = Volatile.Read(in _references);
            if (count <= 0)
                return false;

            if (Interlocked.CompareExchange(ref _references, count + 1, count) == count)
                return true;
        }
    }

    public void Release()
    {
        if (Interlocked.Decrement(ref _references) == 0)
        {
            Free();
            GC.SuppressFinalize(this);
        }
    }

    private unsafe void Free()
    {
        // Swapping in zero makes the release run once, even when Release and the finalizer both
        // reach it.
        var picture = Interlocked.Exchange(ref _picture, 0);
        if (picture == 0)
            return;

        if (_release is not null)
        {
            _release(picture);
            return;
        }

        var frame = (AVFrame*)picture;
        ffmpeg.av_frame_free(&frame);
    }
}
