namespace Galnevia.Client.Core;

/// <summary>
/// Identifie l'image réellement inscrite dans le back ou front buffer.
/// </summary>
/// <param name="Epoch">
/// Epoque de présentation. Une repoussée d'un numéro plus petit n'est jamais une preuve d'affichage.
/// </param>
/// <param name="FrameId">Numéro persistant de l'image inscrite dans cette époque.</param>
public readonly record struct PresentedFrame(
	ulong Epoch,
	uint FrameId);
