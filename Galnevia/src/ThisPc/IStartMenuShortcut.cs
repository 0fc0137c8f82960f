/*
 * Creates the Start menu shortcut for a given target, or removes it.
 */
namespace Galnevia.Client.ThisPc;

/// <summary>
/// The program's shortcut in the Start menu.
/// </summary>
internal interface IStartMenuShortcut
{
    void Create(string target);
    void Remove();
}
