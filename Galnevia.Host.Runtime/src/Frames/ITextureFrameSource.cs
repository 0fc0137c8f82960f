
namespace Galnevia.Host.Runtime.Frames;

/// <summary>
/// A <see cref="IFrameSource"/> that additionally renders each captured frame straight into a
/// caller-supplied Direct3D11 texture on the card's device, for the hardware encoder
/// (src/db/14). The encoder lives on one rendering thread, so unlike frame sources this one also
/// captures continuously (<see cref="ITextureFrameSource.WaitForTexture"/>).
/// </summary>
/// <remarks>
/// <para>
/// <see cref="ITextureFrameSource.WaitForTexture"/> copies the captured frame into a texture of
/// the same size and format and returns when the copy is queued; because both live on one device
/// the commands enqueue in call order, which is what hands a click-family click's cue the
/// post-mutating-click screen in the strong postcondition (src/db/09, src/db/20). It returns
/// <see langword="null"/> when no new frame arrived before the deadline. It must not be called
/// before the first lease: the handshake returns the client's device but only activates it on
/// the first Update (src/db/13), so texturing earlier would copy a device that is about to be
/// switched. Callers keep throwing away their results until their own first <c>WaitForFrame</c>.
/// The texture frames here are delivery-owned, never cached, since they need not stay readable
/// afterwards: a click's cue is often a focus tone, whose frame repeats for seconds, and caching
/// it would deny the encoder every structural change thereafter (design.md →) Frame
/// rhythm → Encoder lifecycle). <see cref="ITextureFrameSource.WaitForFrame(System.TimeSpan)"/>
/// does deliver them, as a frame the pool must never recycle.
/// </para>
/// </remarks>
public interface ITextureFrameSource : IFrameSource
{
    /// <summary>
    /// The address of the ID3D11Device that <see cref="WaitForTexture"/> copies onto.
    /// </summary>
    nint TextureDevice { get; }

    /// <summary>
    /// The card vendor id that offered this client's VideoConnections, if known (the synthetic
    /// fallback has no card and reports 0). Keys the driver-loss registry so a card's successor
    /// capture is recognised as the same card (src/db/18).
    /// </summary>
    uint CardVendorId => 0;

    /// <summary>
    /// Like <see cref="IFrameSource.WaitForFrame(System.TimeSpan)"/>, but copies each captured
    /// frame into <paramref name="texture"/> (read via <paramref name="subresource"/>;
    /// <paramref name="repeat"/> makes a still pending still serve, as for the guest, src/db/23)
    /// and drops the CPU pixels. With <paramref name="repeat"/> the source arms a repaint when
    /// the still texture later changes recorded content (src/db/23; design.md → Intervention load → NVENC output). The
    /// caller must finish with the copy before the next call, which this thread-affine contract
    /// guarantees; keeping two slots in flight is the encoder's job. Trace timestamps are
    /// immediately before the queued copy, following the CPU source contract.
    /// </summary>
    System.Nullable<TextureFrame> WaitForTexture(System.TimeSpan timeout, nint texture, int subresource, bool repeat);
}

/// <summary>
/// A captured screen of an <see cref="ITextureFrameSource"/> retained on the GPU, after the
/// rule its encoder's screen cache applies (src/db/14): <see cref="Changed"/> means a
/// <em>structural</em> change — the caller force-IDRs on it — while a false value is a
/// cosmetic frame (a replayed click cue, src/db/09) or a re-capture of the unchanged screen,
/// which the caller encodes as an SPS-only access unit, a zero-byte B-frame (src/db/09),
/// rather than dropping or re-encoding them.
/// </summary>
/// <param name="CaptureTimestampMicros">
/// The moment the screen was rendered, for <see cref="EncodeTrace.SourceMicros"/> (src/db/20):
/// replayed and continuously re-captured frames carry the capture's own time, so the trace
/// stream stays monotonic regardless of when delivery gets around to them.
/// </param>
public readonly record struct TextureFrame(long CaptureTimestampMicros, bool Changed);
