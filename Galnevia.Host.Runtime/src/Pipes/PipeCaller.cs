/*
 * Who is at the other end of a local named pipe, as Windows tells it from the pipe itself: the SID
 * of the client's account, or, where it could not be told, the reason the request is refused.
 */
namespace Galnevia.Host.Runtime.Pipes;

/// <summary>The account of a pipe's client, or why it is not known.</summary>
/// <param name="Sid">The SID of the client's Windows account; null when it could not be told.</param>
/// <param name="Refusal">Why the client is refused; set whenever <paramref name="Sid"/> is null.</param>
public sealed record PipeCaller(string? Sid, string? Refusal);
