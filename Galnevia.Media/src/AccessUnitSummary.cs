namespace Galnevia.Media;

/// <summary>
/// What can be told about a single encoded access unit from its bytes alone: whether it starts a keyframe,
/// how many slices it has and the size announced by its SPS when it carries one.
/// </summary>
public readonly record struct AccessUnitSummary(bool IsKeyframe, int Slices, int Width, int Height);
