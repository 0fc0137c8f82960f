using System.Diagnostics.CodeAnalysis;
using Galnevia.Client.Core.Diagnostics;

namespace Galnevia.Client.Core;

/// <summary>
/// Réceptacle des trames décodées, côté consommateur.
/// </summary>
/// <remarks>
/// <see cref="OnFrame"/> ne doit pas bloquer. La trame reçue (et son <c>Picture</c>) est
/// détenue jusqu'à la fin de l'appel : on y copie ou on la jette, on ne la garde pas au-delà.
/// </remarks>
public interface IFrameSink
{
	/// <summary>
	/// Reçoit une trame décodée.
	/// </summary>
	/// <param name="frame">La trame, ordonnée par numéro. Valide seulement pendant l'appel.</param>
	void OnFrame(in RemoteFrame frame);

	/// <summary>
	/// Nombre de trames affichées pour ce moniteur ; aucun par défaut.
	/// </summary>
	long? FramesShown(byte monitorId) => null;

	/// <summary>
	/// Vrai lorsque les statistiques d'affichage de ce moniteur sont périmées ; faux par défaut.
	/// </summary>
	bool DisplayStatisticsStale(byte monitorId) => false;

	/// <summary>
	/// Dernière image présentée pour ce moniteur ; aucune par défaut.
	/// </summary>
	PresentedFrame? LastPresentedFrame(byte monitorId) => null;

	/// <summary>
	/// Décompte des changements de cadence affichés pour ce moniteur ; aucun par défaut.
	/// </summary>
	ChangeTallySnapshot? ShownChanges(byte monitorId) => null;

	/// <summary>
	/// Statistiques de présentation pour ce moniteur ; aucune par défaut.
	/// </summary>
	FramePresentationStatistics? Presentation(byte monitorId) => null;

	/// <summary>
	/// État du traitement vidéo pour ce moniteur ; aucun par défaut.
	/// </summary>
	VideoProcessingSnapshot? VideoProcessing(byte monitorId) => null;
}
