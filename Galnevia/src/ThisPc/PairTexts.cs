using Galnevia.Client.Localization;

namespace Galnevia.Client.ThisPc;

/// <summary>The texts that tell the user about a pair.</summary>
internal static class PairTexts
{
    /// <param name="windowsAccount">The Windows account the pair is for, said back as <c>{0}</c>.</param>
    public static string FirstPair(string windowsAccount) =>
        Tr.F(
            "This PC now opens to your Galnevia account without the Windows password while {0} is open here: a connection in Shown does not lock it. It lasts 30 days from the last time Galnevia ran here, and ends when you sign out.",
            windowsAccount);
}
