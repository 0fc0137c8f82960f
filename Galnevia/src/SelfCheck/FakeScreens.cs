/*
 * Every call returns the same array of screens given at construction.
 */
using Galnevia.Client.Layout;

namespace Galnevia.Client.SelfCheck;

internal sealed class FakeScreens(params LocalScreen[] screens) : ILocalScreens
{
    private readonly LocalScreen[] _screens = screens;

    public IReadOnlyList<LocalScreen> GetScreens() => _screens;
}
