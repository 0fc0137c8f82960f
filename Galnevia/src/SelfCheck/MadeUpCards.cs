/*
 * Supplies the test doubles for the settings-page checks: fixed card lists for a machine with one
 * discrete and one integrated card, and a catalogue that returns them. FakeGraphics.Find either
 * returns the given lists or throws when Fail is set; TryChooseEncoding either records the card in
 * Chosen or, when Refuse is set, reports a reason and records nothing.
 */
namespace Galnevia.Client.SelfCheck;

using Galnevia.Client.Rendering;
using Galnevia.Client.UI;

/// <summary>
/// The graphics cards of a made-up PC: a discrete card of NVIDIA's, an integrated card of Intel's,
/// and, when it can be chosen, a host that encodes on both. The form is checked against this list,
/// not against the cards of the PC the program is on.
/// </summary>
internal static class MadeUpCards
{
    public const string Discrete = "NVIDIA GeForce RTX 2050";

    public const string Integrated = "Intel(R) UHD Graphics";

    /// <summary>
    /// Discrete is always the most powerful decode card; when encoding cannot be chosen, the encode
    /// list is empty and has no most powerful card. The second argument is passed through as the
    /// card already set for encoding.
    /// </summary>
    public static CardLists Lists(bool canChooseEncoding = true, string? encodingChosen = null) =>
        new(
            new[] { Discrete, Integrated }, Discrete,
            canChooseEncoding, canChooseEncoding ? new[] { Discrete, Integrated } : Array.Empty<string>(), canChooseEncoding ? Discrete : null,
            encodingChosen);
}

/// <summary>
/// A made-up catalogue of graphics cards: it answers with the lists it was given, can be made to
/// fail or to refuse a card to encode on, and keeps the cards that were chosen to encode on.
/// </summary>
internal sealed class FakeGraphics : IGraphicsCatalogue
{
    private CardLists lists;

    public FakeGraphics(CardLists lists)
    {
        this.lists = lists;
    }

    /// <summary>When set, asking for the cards fails, as on a PC that cannot list them.</summary>
    public bool Fail { get; set; }

    /// <summary>When set, a card to encode on is refused, as by a host that cannot take it.</summary>
    public bool Refuse { get; set; }

    /// <summary>The encode cards that were chosen, in order; a reset shows as null.</summary>
    public List<string?> Chosen { get; } = new();

    /// <summary>
    /// The exception stands in for a machine whose cards cannot be listed.
    /// </summary>
    public CardLists Find() => Fail ? throw new InvalidOperationException("DXGI is not there") : lists;

    /// <summary>
    /// On refusal nothing is added to Chosen, so Chosen holds only the cards that were accepted.
    /// </summary>
    public bool TryChooseEncoding(string? card, out string? reason)
    {
        if (Refuse)
        {
            reason = "the key may not be written";
            return false;
        }

        Chosen.Add(card);
        reason = string.Empty;
        return true;
    }
}
