/*
 * Marks a control that paints itself in the theme's colours. Theme.Apply leaves such a control and
 * its children alone: the control chose its colours and manages what it holds.
 */
namespace Galnevia.Client.UI;

/// <summary>A control that styles itself; <see cref="Theme.Apply"/> does not style it or walk into it.</summary>
internal interface IThemed
{
}
