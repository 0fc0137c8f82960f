/*
 * Freezes the chosen options into the plan the connection uses: the monitor layout to capture, the
 * local screens for full screen, the frame-rate cap and the quality. Mode and full-screen status
 * are derived from the options on every read rather than stored, while Scales and PcMonitors start
 * empty and are filled through init. Screens is indexed by remote monitor id, so ScreenOf maps
 * monitor n to Screens[n], and Describe builds the viewer title, preferring the host's reported
 * monitors once they are known.
 */
using Galnevia.Client.Localization;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Layout;

/// <summary>Qué le pide conectar la página de conexión: el diseño de los monitores que se capturan
/// (<see cref="Layout"/>) y —solo en pantalla completa— los monitores de este equipo a los que se lleva
/// cada uno.</summary>
/// <param name="Screens">Solo en pantalla completa; si no, vacío.</param>
/// <param name="Fps">0 deja que la orden decida; 1..240 lo fija.</param>
internal sealed record ConnectPlan(
    ConnectOptions Options,
    MonitorLayout Layout,
    IReadOnlyList<LocalScreen> Screens,
    byte Fps,
    QualityStrategy Quality)
{
    /// <summary>La escala de los monitores del PC; vacía si el SO del PC escala por su cuenta.</summary>
    public IReadOnlyList<MonitorScale> Scales
    {
        get;
        init;
    } = Array.Empty<MonitorScale>();

    /// <summary>El modo de la sesión (de <see cref="ConnectOptions.Mode"/>).</summary>
    public SessionMode Mode
    {
        get
        {
            return Options.Mode;
        }
    }

    /// <summary>Los monitores del PC tal como los manda el host; vacío mientras no se sepan.</summary>
    public IReadOnlyList<HostMonitor> PcMonitors
    {
        get;
        init;
    } = Array.Empty<HostMonitor>();

    /// <summary>Devuelve si la prueba es de pantalla completa (cada monitor en lo que dicte
    /// <see cref="Screens"/>): lo es en modo de dispositivo físico y con «como tus monitores».</summary>
    public bool FullScreen
    {
        get
        {
            // Physical-device mode always goes full screen whatever layout was picked; otherwise
            // only the AsMyMonitors layout does.
            return Mode == SessionMode.Open || Options.Layout == LayoutChoice.AsMyMonitors;
        }
    }

    /// <summary>
    /// El monitor de este equipo al que se lleva cada monitor del PC, en pantalla completa.
    /// Null fuera de ella o si el monitor no existe.
    /// </summary>
    public LocalScreen? ScreenOf(byte monitorId)
    {
        // Monitor ids index Screens directly, so with three screens ids 0 to 2 resolve and id 3
        // returns null instead of throwing.
        if (!FullScreen || monitorId >= Screens.Count)
        {
            return null;
        }
        return Screens[monitorId];
    }

    /// <summary>Para el título del visor: los monitores del PC con sus tamaños (dispositivo físico) o
    /// la descripción del diseño pedido.</summary>
    public string Describe()
    {
        if (Mode == SessionMode.Open)
        {
            // El servidor manda —el diseño es de su PC, no nuestro—.
            if (PcMonitors.Count > 0)
            {
                return Tr.F("{0}: {1}",
                    Tr.Count(PcMonitors.Count, "{0} monitor of the PC", "{0} monitors of the PC"),
                    string.Join(", ", from monitor in PcMonitors
                                      select $"{monitor.Width}×{monitor.Height}"));
            }
            // Before the host reports its monitors, only the requested layout's count is known, so
            // the title says up to that many.
            return Tr.Count(Layout.Count, "up to {0} monitor of the PC", "up to {0} monitors of the PC");
        }
        return LayoutPlanner.Describe(Layout);
    }
}
