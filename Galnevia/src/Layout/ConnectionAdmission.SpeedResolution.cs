namespace Galnevia.Client.Layout;

/// <summary>What is agreed for a session, and the words for it.</summary>
/// <param name="Plan">The agreed plan, when there is something to agree on.</param>
/// <param name="Lowered">The speed or the rate was lowered by advice.</param>
/// <param name="Line">The plan's line, to show; null when there is nothing more to say.</param>
internal sealed record SpeedResolutionResult(ConnectPlan? Plan, bool Lowered, string? Line);
