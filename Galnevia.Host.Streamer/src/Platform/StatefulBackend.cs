namespace Galnevia.Host.Streamer.Platform;

/// <summary>One backend with the procedure that removes whatever its previous run left behind.</summary>
internal sealed record StatefulBackend<T>(T Backend, Action RemoveLeftovers) where T : class;
