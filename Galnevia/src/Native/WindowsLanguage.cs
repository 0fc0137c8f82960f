/*
 * Reads the language Windows shows its own user interface in, for Tr.SystemLanguage: the client
 * follows it while the saved choice is "system".
 */
using System.Runtime.InteropServices;
using Galnevia.Client.Localization;

namespace Galnevia.Client.Native;

/// <summary>The user's Windows display language, as one of the client's languages.</summary>
internal static class WindowsLanguage
{
    [DllImport("kernel32.dll")]
    private static extern ushort GetUserDefaultUILanguage();

    /// <summary>Russian when Windows is shown in Russian, English for every other language.</summary>
    public static UiLanguage Read() => Tr.OfLanguageId(GetUserDefaultUILanguage());
}
