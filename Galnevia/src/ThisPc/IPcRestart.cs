/*
 * A single call, RestartSoon, takes no argument and returns nothing.
 */
namespace Galnevia.Client.ThisPc;

internal interface IPcRestart
{
    void RestartSoon();
}
