/*
 * There is no None member, so the default value is Key.
 */
namespace Galnevia.Client.UI;

internal enum SshKeyListAction
{
    Key,
    New,
    Manage
}
