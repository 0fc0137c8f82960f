namespace Galnevia.Host.Platform.Displays;

/// <summary>What the mouse hook saw of one event, at the time of a refusal.</summary>
public readonly record struct SessionPanelHookEdge(
	/// <summary>Whether the hook saw the press or the release at all.</summary>
	bool Seen,

	/// <summary>The <c>MSLLHOOKSTRUCT.flags</c>; null when it saw the event twice at that time.</summary>
	uint? Flags);

/// <summary>
/// One press or release the panel did not act on, with where Windows said it
/// came from and what the mouse hook saw of its press and its release.
/// </summary>
public readonly record struct SessionPanelRefusal(
	SessionPanelRefusalReason Reason,
	SessionRemoteSource Source,
	bool Hooked,
	SessionPanelHookEdge? Press,
	SessionPanelHookEdge? Release);
