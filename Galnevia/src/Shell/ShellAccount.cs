/*
 * Holds one signed-in account as a positional record, so two instances are equal when all four
 * members are equal.
 */
namespace Galnevia.Client.Shell {

using Galnevia.Client.Core;

internal sealed record ShellAccount(Uri ServerUrl, GalneviaApi Api, IAccessTokenProvider Tokens, string UserName);

}
