/*
 * The one path query every DisplayConfig read starts from: the buffer sizes, then the paths and
 * modes themselves, asked again when the topology grew in between. The topology id is asked for
 * only with QDC_DATABASE_CURRENT, the one query Windows answers it for.
 */
using System.ComponentModel;
using Windows.Win32;
using Windows.Win32.Devices.Display;
using Windows.Win32.Foundation;

namespace Galnevia.Host.Platform.Displays;

public static partial class DisplayConfig
{
    /// <summary>How often the query is repeated when the topology changes under it.</summary>
    private const int QueryAttempts = 8;

    /// <summary>The paths and modes of one query; the topology id is 0 unless the current database was asked.</summary>
    /// <exception cref="Win32Exception">Windows refused the query.</exception>
    internal static unsafe DISPLAYCONFIG_PATH_INFO[] QueryPaths(
        QUERY_DISPLAY_CONFIG_FLAGS flags, out DISPLAYCONFIG_MODE_INFO[] modes, out DISPLAYCONFIG_TOPOLOGY_ID topology)
    {
        var withTopology = (flags & QUERY_DISPLAY_CONFIG_FLAGS.QDC_DATABASE_CURRENT) != 0;
        for (var attempt = 0; ; attempt++)
        {
            uint pathCount, modeCount;
            var sized = PInvoke.GetDisplayConfigBufferSizes(flags, &pathCount, &modeCount);
            if (sized != WIN32_ERROR.ERROR_SUCCESS)
            {
                throw new Win32Exception((int)sized, $"GetDisplayConfigBufferSizes failed (error {(int)sized})");
            }

            var paths = new DISPLAYCONFIG_PATH_INFO[pathCount];
            modes = new DISPLAYCONFIG_MODE_INFO[modeCount];
            DISPLAYCONFIG_TOPOLOGY_ID id = default;
            WIN32_ERROR result;
            fixed (DISPLAYCONFIG_PATH_INFO* pathArray = paths)
            fixed (DISPLAYCONFIG_MODE_INFO* modeArray = modes)
            {
                result = PInvoke.QueryDisplayConfig(flags, &pathCount, pathArray, &modeCount, modeArray, withTopology ? &id : null);
            }

            // A display that arrived between the two calls makes the arrays too small: ask again.
            if ((int)result == ErrorInsufficientBuffer && attempt < QueryAttempts)
            {
                continue;
            }
            if (result != WIN32_ERROR.ERROR_SUCCESS)
            {
                throw new Win32Exception((int)result, $"QueryDisplayConfig failed (error {(int)result})");
            }

            // Windows may fill fewer entries than it sized for.
            Array.Resize(ref paths, (int)pathCount);
            Array.Resize(ref modes, (int)modeCount);
            topology = id;
            return paths;
        }
    }
}
