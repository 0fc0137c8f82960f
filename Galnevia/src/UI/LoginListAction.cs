/*
 * Four actions are listed; None comes first, so it is the default value.
 */
namespace Galnevia.Client.UI;

internal enum LoginListAction
{
    None,
    Login,
    New,
    Manage
}
