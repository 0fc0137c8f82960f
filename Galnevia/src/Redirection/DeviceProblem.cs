using Galnevia.Protocol.Session;

namespace Galnevia.Client.Redirection;

/// <summary>
/// One way in which this computer kept its device from being made for a new session (4.0r).
/// </summary>
internal sealed record DeviceProblem(DeviceKind Kind, string Name, string Reason);
