/*
 * Immutable result of one vendor check. Code stays "probe_failed" unless an object initializer
 * sets a different value.
 */
using Galnevia.Client.Core;

namespace Galnevia.Client.Rendering;

internal sealed record VideoVendorCapability(
    VideoUpscaler Mode,
    bool Available,
    uint VendorId,
    string Reason,
    int ChangedComponents = 0,
    double MeanAbsoluteDifference = 0,
    bool BgraAvailable = false,
    bool Nv12Available = false)
{
    public string Code { get; init; } = "probe_failed";
}
