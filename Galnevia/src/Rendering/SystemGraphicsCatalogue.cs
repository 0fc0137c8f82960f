/*
 * Gathers the card lists for the settings page and passes an encoding-card choice on. Find always
 * fills in the decoding cards. The encoding list, the high-performance card and the stored choice
 * are added only when EncodingCardChoice.CanWrite allows a choice; otherwise the encoding list is
 * empty and CanChooseEncoding is false.
 */
namespace Galnevia.Client.Rendering;

using System.Collections.Generic;
using System.Linq;

using Galnevia.Host.Platform.Graphics;

internal sealed class SystemGraphicsCatalogue : IGraphicsCatalogue
{
    public static SystemGraphicsCatalogue Instance { get; } = new();

    public CardLists Find()
    {
        // Blocks the calling thread until the asynchronous lookup has finished.
        var decoding = GraphicsDevice.DecodingCardsAsync().GetAwaiter().GetResult();
        if (!EncodingCardChoice.CanWrite())
        {
            return new(
                decoding.Names,
                decoding.MostPowerful,
                CanChooseEncoding: false,
                Encoding: [],
                EncodingMostPowerful: null,
                EncodingChosen: null);
        }

        var names = new List<string>();
        // Each name is trimmed, and names that occur twice are kept twice.
        names.AddRange(GraphicsCards
            .Choosable()
            .Select(card => card.Name.Trim()));

        return new(
            decoding.Names,
            decoding.MostPowerful,
            CanChooseEncoding: true,
            Encoding: names,
            EncodingMostPowerful: GraphicsCards.HighPerformance()?.Name.Trim(),
            EncodingChosen: EncodingCardChoice.Read());
    }

    /// <summary>
    /// The reason is filled in by EncodingCardChoice and is passed back unchanged.
    /// </summary>
    public bool TryChooseEncoding(string card, out string reason)
    {
        return EncodingCardChoice.TryWrite(card, out reason);
    }
}
