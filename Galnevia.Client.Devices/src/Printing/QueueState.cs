namespace Galnevia.Client.Devices.Printing;

/// <summary>What a printer queue of this PC said of itself.</summary>
internal readonly record struct QueueState(bool Exists, uint Status, uint Attributes, string Port);
