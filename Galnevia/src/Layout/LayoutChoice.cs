/*
 * How the remote desktop is laid out over monitors. AsMyMonitors is the default, since the
 * settings file keeps no layout of its own.
 */
namespace Galnevia.Client.Layout;

/// <summary>The layout a hidden session asks the remote PC for.</summary>
internal enum LayoutChoice
{
    /// <summary>One remote monitor per monitor of this PC, at their sizes and places.</summary>
    AsMyMonitors,

    /// <summary>One monitor of 1920x1080.</summary>
    Single1080p,

    /// <summary>The monitors typed in <see cref="ConnectOptions.CustomLayout"/>.</summary>
    Custom
}
