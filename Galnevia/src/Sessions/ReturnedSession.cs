using Galnevia.Client.Redirection;

namespace Galnevia.Client.Sessions;

/// <summary>Who came back and what they brought, so the panel says which PC finished instead of a generic line.</summary>
internal sealed record ReturnedSession(IClientSession? Session, LentDevices Devices);
