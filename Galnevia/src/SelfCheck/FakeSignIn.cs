/*
 * Holds a user name together with given and sent byte payloads.
 */
namespace Galnevia.Client.SelfCheck;

internal sealed record FakeSignIn(string User, byte[] Given, byte[] Sent);
