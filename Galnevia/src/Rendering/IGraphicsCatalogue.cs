/*
 * Finds the card lists and tries to choose a card for encoding.
 */
namespace Galnevia.Client.Rendering;

/// <summary>
/// The graphics cards this machine has.
/// </summary>
internal interface IGraphicsCatalogue
{
    CardLists Find();

    bool TryChooseEncoding(string card, out string? reason);
}
