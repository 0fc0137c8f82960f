using Galnevia.Client.Redirection;

namespace Galnevia.Client.Sessions;

/// <summary>
/// What a viewer gets back when a moved session returns: the rebuilt session
/// with the device lends following it.
/// </summary>
/// <param name="Session">The rebuilt session, ready to drive.</param>
/// <param name="Devices">The lends it inherited.</param>
internal sealed record SessionReturned(IClientSession Session, LentDevices Devices);
