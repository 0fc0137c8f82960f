namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>An endpoint together with the <see cref="EndpointRecognition"/> by which it was recognised.</summary>
public sealed record ClassifiedEndpoint(AudioEndpointInfo Endpoint, EndpointRecognition Recognition);
