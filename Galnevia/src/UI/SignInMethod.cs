/*
 * Unknown comes first, so an unset method reads Unknown.
 */
namespace Galnevia.Client.UI;

internal enum SignInMethod
{
    Unknown,
    Identity
}
