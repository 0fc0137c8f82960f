/*
 * The languages the program's words are shown in; English is the default and the source text.
 */
namespace Galnevia.Client.Localization;

/// <summary>A language of the user interface.</summary>
internal enum UiLanguage
{
    /// <summary>The source text, untranslated.</summary>
    English,

    /// <summary>Russian.</summary>
    Russian
}
