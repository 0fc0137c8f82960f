/*
 * Supplies the splash's title and detail strings. Each one is passed through Tr.T again every time
 * it is read.
 */
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

/// <summary>
/// The texts shown on the splash.
/// </summary>
internal static class SplashTexts
{
    public static string Starting => Tr.T("Starting Galnevia");
    public static string OneMoment => Tr.T("One moment...");
    public static string LookingForUpdate => Tr.T("Looking for a newer version...");
    public static string PuttingInPlace => Tr.T("Putting the new version in place...");
}
