/*
 * Immutable per-frame value with value equality over all six fields.
 */
namespace Galnevia.Client.Rendering;

internal readonly record struct VideoVendorInput(
    bool Nv12,
    int Slice,
    int Left,
    int Top,
    bool Bt601,
    bool FullRange);
