/*
 * Carries one decoded picture for a host monitor, together with rate-change and diagnostic values
 * set through init. The logical size of the monitor is stored only when given; otherwise it is
 * read from the picture itself.
 */
using System.Diagnostics.CodeAnalysis;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Media;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

/// <summary>
/// Une trame décodée, prête à être affichée, pour un moniteur de l'hôte.
/// </summary>
/// <param name="MonitorId">Identifiant du moniteur dans le flux (0 quand l'hôte sert un seul écran).</param>
/// <param name="FrameId">
/// Numéro d'ordre de la trame, défini par l'encodeur pour ce moniteur.
/// Les numéros des différents moniteurs ne se comparent pas entre eux.
/// </param>
/// <param name="IsKeyframe">Vrai s'il s'agit d'une image de référence.</param>
/// <param name="CaptureMicros">Horodatage de la trame chez l'hôte, en microsecondes.</param>
/// <param name="Picture">Image décodée de la trame, pour ce moniteur.</param>
public readonly record struct RemoteFrame(
	byte MonitorId,
	uint FrameId,
	bool IsKeyframe,
	long CaptureMicros,
	VideoFrame Picture)
{
	/// <summary>
	/// A value of zero or less means the size was not given, and the getter then falls back to the
	/// picture.
	/// </summary>
	private readonly int _monitorWidth;

	private readonly int _monitorHeight;

	/// <summary>
	/// Identifiant diagnostique associe a cette trame sans modifier son entete protocole.
	/// </summary>
	public Guid DiagnosticPair { get; internal init; }

	/// <summary>
	/// Donnees diagnostiques de fenetre qui peuvent provenir d'une autre generation.
	/// </summary>
	[global::System.Text.Json.Serialization.JsonIgnore]
	public IWindowTiming? WindowTiming { get; init; }

	/// <summary>
	/// Changement de cadence porte sur la trame.
	/// </summary>
	public ushort Change { get; init; }

	/// <summary>
	/// Cadence finale de la trame.
	/// </summary>
	public byte Rate { get; init; }

	/// <summary>
	/// Raison du changement de cadence.
	/// </summary>
	public RateReason Reason { get; init; }

	/// <summary>
	/// Vrai lorsque l'image doit passer directement dans le rendu.
	/// </summary>
	public bool ShowAtOnce { get; init; }

	/// <summary>
	/// Epoque du flux affiche.
	/// </summary>
	public ulong PresentationEpoch { get; init; }

	/// <summary>
	/// Largeur logique du moniteur diffuse.
	/// </summary>
	public int MonitorWidth
	{
		// Left unset with a picture 1920 pixels wide, this gives 1920. Set to 2560, it gives 2560
		// whatever the picture. Unset with no picture, it gives 0.
		get => _monitorWidth > 0 ? _monitorWidth : Picture?.Width ?? 0;

		init => _monitorWidth = value;
	}

	/// <summary>
	/// Hauteur logique du moniteur diffuse.
	/// </summary>
	public int MonitorHeight
	{
		// Uses the same fallback as the width but on its own, so one dimension can come from init
		// and the other from the picture.
		get => _monitorHeight > 0 ? _monitorHeight : Picture?.Height ?? 0;

		init => _monitorHeight = value;
	}
}
