/*
 * Holds what the settings page shows: the decoding cards, and the encoding cards and current
 * choice when a choice is allowed.
 */
namespace Galnevia.Client.Rendering;

using System.Collections.Generic;

internal sealed record CardLists(
    IReadOnlyList<string> Decoding,
    string? DecodingMostPowerful,
    bool CanChooseEncoding,
    IReadOnlyList<string> Encoding,
    string? EncodingMostPowerful,
    string? EncodingChosen);
