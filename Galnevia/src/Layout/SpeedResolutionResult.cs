namespace Galnevia.Client.Layout;

/// <summary>The outcome of lowering a plan's resolution.</summary>
/// <param name="Plan">The plan to connect with.</param>
/// <param name="Applied">Whether any monitor was lowered.</param>
/// <param name="Line">The log line explaining the outcome.</param>
internal sealed record SpeedResolutionResult(ConnectPlan Plan, bool Applied, string Line)
{
}
