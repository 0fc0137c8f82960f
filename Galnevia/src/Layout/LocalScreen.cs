using System.Drawing;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Layout;

/// <summary>Un monitor de este equipo, ya leído del sistema (con su tamaño físico).</summary>
/// <param name="RefreshHz">Refresco actual del monitor (Hz).</param>
/// <param name="Scale">Escala de visualización del monitor en Windows, en % (100 = sin escalado).</param>
/// <param name="Size">Tamaño físico del monitor (puede ser <see langword="null"/> si no se
/// sabe).</param>
internal readonly record struct LocalScreen(
    string DeviceName,
    Rectangle Bounds,
    int RefreshHz,
    bool Primary,
    int Scale = 100,
    ScreenSize? Size = null);
