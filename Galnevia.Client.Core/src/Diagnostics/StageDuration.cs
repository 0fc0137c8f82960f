namespace Galnevia.Client.Core.Diagnostics;

/// <summary>A duration summarised over the window it was collected in.</summary>
/// <param name="Count">How many samples the window contained.</param>
/// <param name="MeanMs">Their mean, in milliseconds.</param>
/// <param name="PeakMs">The largest, in milliseconds.</param>
public readonly record struct StageDuration(int Count, double MeanMs, double PeakMs);
