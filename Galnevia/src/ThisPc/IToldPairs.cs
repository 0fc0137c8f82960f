/*
 * Keys are checked with WasTold and recorded with Remember.
 */
namespace Galnevia.Client.ThisPc;

/// <summary>
/// Which answers have already been shown, so they are not shown again.
/// </summary>
internal interface IToldPairs
{
    bool WasTold(string key);
    void Remember(string key);
}
