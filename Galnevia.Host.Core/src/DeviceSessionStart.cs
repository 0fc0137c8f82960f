using Galnevia.Protocol;

namespace Galnevia.Host.Core;

/// <param name="ClientName">
/// Det routede enhedsnavn.
/// </param>
public sealed record DeviceSessionStart(SessionId SessionId, string ClientName);
