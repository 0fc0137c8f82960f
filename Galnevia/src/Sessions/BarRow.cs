/*
 * Declares one session-bar detail line as an immutable record; Badges are extra values that each
 * carry their own state, and CaptionMark is the prefix drawn before a caption.
 */
using System.Collections.Generic;

namespace Galnevia.Client.Sessions;

/// <summary>
/// One detail line of the session bar: a shared <see cref="Label"/> and a value that paints its
/// own state.
/// </summary>
/// <remarks>
/// <see cref="Value"/> null leaves the value blank. <see cref="Caption"/> hangs an indented,
/// unlabelled line under this one. <see cref="CaptionMark"/> shows on a caption only.
/// </remarks>
public sealed record BarRow(
    string Label,
    BarValue? Value,
    string? Caption = null,
    IReadOnlyList<BarValue>? Badges = null)
{
    public const string CaptionMark = "└ ";
}
