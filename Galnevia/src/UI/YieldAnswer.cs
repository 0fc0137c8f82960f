/*
 * None comes first, so an unset answer is None, not GiveUp.
 */
namespace Galnevia.Client.UI;

internal enum YieldAnswer
{
    None,
    GiveUp,
    Keep
}
