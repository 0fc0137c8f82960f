/*
 * Four states are listed; None comes first, so it is the default value.
 */
namespace Galnevia.Client.UI;

internal enum StripFix
{
    None,
    Soon,
    Running,
    Failed
}
