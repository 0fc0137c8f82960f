namespace Galnevia.Client.Devices.Camera;

/// <summary>
/// A picture that carries no pixels, only the moment it stands for.
/// </summary>
///
/// <param name="timestampTicks">The moment the picture stands for.</param>
internal sealed class UnusablePicture(long timestampTicks) : ICameraPicture
{
    /// <inheritdoc/>
    public PictureLayout Layout => default;

    /// <inheritdoc/>
    public ReadOnlySpan<byte> Data => [];

    /// <inheritdoc/>
    public long TimestampTicks => timestampTicks;

    /// <inheritdoc/>
    public void Dispose()
    {
    }
}
