/*
 * Collects the user's choices before connecting into an immutable record whose init-only
 * properties start at usable defaults: one monitor, the monitor's own resolution and frame rate,
 * automatic scale, balanced quality, and lowering speed before resolution. Zero is a sentinel in
 * Fps, Resolution and Scale, meaning the value comes from the monitor or is computed by the app,
 * so callers must compare against the named constants rather than treat zero as a size.
 * ConnectPlan keeps one of these and reads its Mode and Layout to decide whether the session is
 * full screen.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Layout;

/// <summary>
/// Qué va a probar la prueba de esta conexión (<see cref="ConnectPagePresenter.Connect"/>): el modo de
/// la sesión, cuántos monitores del PC, su resolución y escala, el diseño y los límites de velocidad y
/// calidad.
/// </summary>
internal sealed record ConnectOptions
{
    public const int MinFps = 1;
    public const int MaxFps = 240;
    public const int FpsOfTheMonitor = 0;
    public const int DefaultMonitors = 1;
    public const int ResolutionOfTheMonitor = 0;
    public const int ScaleAuto = 0;

    /// <summary>El diseño que reparte el escritorio entre los monitores.</summary>
    public LayoutChoice Layout
    {
        get;
        init;
    }

    /// <summary>El modo de la sesión.</summary>
    public SessionMode Mode
    {
        get;
        init;
    }

    /// <summary>Cuántos monitores del PC probar.</summary>
    public int Monitors
    {
        get;
        init;
    } = DefaultMonitors;

    /// <summary>La resolución de los monitores del PC (<see cref="ResolutionOfTheMonitor"/> = la del
    /// monitor).</summary>
    public int Resolution
    {
        get;
        init;
    }

    /// <summary>Cuánto hay que escalar la representación del PC, en % (<see cref="ScaleAuto"/> = la
    /// calcula la aplicación).</summary>
    public int Scale
    {
        get;
        init;
    }

    /// <summary>El diseño personalizado: los modos de cada monitor, separados por comas.</summary>
    public string CustomLayout
    {
        // Each comma-separated entry has the same text form as MonitorMode, width x height @
        // hertz, so the default describes two monitors: 2560x1440 at 144 Hz and 1920x1080 at 60
        // Hz.
        get;
        init;
    } = "2560x1440@144,1920x1080@60";

    // Con qué límites de velocidad y calidad mandar la prueba (los que el usuario pone al elegir el
    // aviso de conexión).

    /// <summary>Cuántos fps de velocidad dar como máximo a la prueba, en fps (0 = los del monitor).</summary>
    public int Fps
    {
        get;
        init;
    }

    /// <summary>Cómo repartir eso que el equipo da de sí, entre velocidad y resolución.</summary>
    public QualityStrategy Quality
    {
        get;
        init;
    } = QualityStrategy.Low;

    /// <summary>Si la imagen no cabe en el momento a la velocidad elegida, bajarla antes que la
    /// resolución (algo menos de fps que letras borrosas). Por defecto, sí.</summary>
    public bool LowerSpeedResolution
    {
        get;
        init;
    } = true;

    /// <summary>Las escalas del PC que se pueden elegir, en %.</summary>
    public static IReadOnlyList<int> ScaleChoices
    {
        get;
    } = [100, 125, 150, 175, 200];
}
