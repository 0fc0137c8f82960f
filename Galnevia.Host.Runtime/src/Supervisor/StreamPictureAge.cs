namespace Galnevia.Host.Runtime.Supervisor;

/// <summary>How old the newest picture of one stream is.</summary>
/// <param name="StreamId">The stream it describes.</param>
/// <param name="Seconds">The age, in seconds.</param>
public readonly record struct StreamPictureAge(byte StreamId, double Seconds);
