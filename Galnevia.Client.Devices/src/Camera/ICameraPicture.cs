namespace Galnevia.Client.Devices.Camera;

/// <summary>One picture read from a camera source, valid until it is disposed.</summary>
internal interface ICameraPicture : IDisposable
{
    /// <summary>How the picture's bytes are arranged.</summary>
    PictureLayout Layout { get; }

    /// <summary>The picture's bytes.</summary>
    ReadOnlySpan<byte> Data { get; }

    /// <summary>When the picture was taken, in ticks.</summary>
    long TimestampTicks { get; }
}
