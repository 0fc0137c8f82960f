namespace Galnevia.Client.Devices.Camera;

/// <summary>A supplier of pictures.</summary>
internal interface ICameraSource : IDisposable
{
    /// <summary>
    /// Returns the next picture.
    /// </summary>
    /// <remarks>
    /// It may wait, but it must stop waiting once <see cref="Abort"/> is called.
    /// </remarks>
    ICameraPicture ReadPicture();

    /// <summary>Wakes anything waiting in <see cref="ReadPicture"/> from another thread.</summary>
    void Abort();
}
