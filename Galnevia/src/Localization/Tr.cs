/*
 * Translates the client's English texts into the active language and tracks which language that is
 * in one static int. On first read the language resolves through the injected SystemLanguage, and
 * Use replaces it. T looks up the English text, optionally tagged with a context, in a Russian
 * catalogue merged lazily from embedded JSON resources, falls back to the English text and records
 * every miss. F translates a template before filling it, and Count picks a Russian plural form
 * from a three-part entry stored under the singular text.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Galnevia.Client.Localization;

/// <summary>
/// The client's translation table in one place, so the windows and the core no longer 
/// carry English and Russian in side by side literals. The English text is its own key, 
/// and on English every call returns it untouched and never reads a catalogue. The chosen 
/// language is held statically: the strings built across the modules, far from any window, 
/// need read the preference back from nowhere but here.
/// </summary>
internal static class Tr
{
    /// <summary>The saved value that follows the operating system.</summary>
    public const string System="system";

    /// <summary>The saved value for English.</summary>
    public const string EnglishChoice="en";

    /// <summary>The saved value for Russian.</summary>
    public const string RussianChoice="ru";

    /// <summary>The prefix of the embedded resources that hold the table's files.</summary>
    internal const string ResourcePrefix="Galnevia.Localization.ru.";

    /// <summary>
    /// The held choice, held as a number so the swap is one atomic write; negative until 
    /// first read, when it follows the system.
    /// </summary>
    private static int _language=-1;

    /// <summary>
    /// The system language an embedder supplies, supplied rather than read here so the list 
    /// is tested without a Windows desktop behind it.
    /// </summary>
    public static Func<UiLanguage> SystemLanguage{get;set;}=()=>UiLanguage.English;

    /// <summary>Every file's lines, loaded on the first Russian line and never on English.</summary>
    private static readonly Lazy<IReadOnlyDictionary<string,string>> RussianCatalogue=new(LoadRussian);

    /// <summary>Every English text a Russian read was asked for and the table lacked.</summary>
    private static readonly ConcurrentDictionary<string,byte> Missed=new(StringComparer.Ordinal);

    /// <summary>The language the held choice and the system names as, read live per line.</summary>
    public static UiLanguage Language
    {
        get
        {
            // Copies the field once, so the check and the return use the same value even if Use
            // writes in between.
            var value=_language;
            if(value<0)
            {
                // Of("system") resolves to OfSystem, so the first read asks SystemLanguage and
                // keeps the answer. Later changes to SystemLanguage are not seen until Use is
                // called again.
                value=(int)Of(System);
                _language=value;
            }
            return (UiLanguage)value;
        }
    }

    /// <summary>Whatever reads asked for that the table lacked, exposed for the check that watches.</summary>
    internal static IReadOnlyCollection<string> Misses=>Missed.Keys.ToArray();

    /// <summary>
    /// The saved choice normalized to one of the saved values, so anything unrecognized 
    /// reads as following the operating system.
    /// </summary>
    public static string Normalize(string choice)
    {
        // The comparison ignores case, so "EN" gives "en". Null, empty or unknown values fall
        // through to System.
        if(string.Equals(choice,EnglishChoice,StringComparison.OrdinalIgnoreCase))
            return EnglishChoice;
        if(string.Equals(choice,RussianChoice,StringComparison.OrdinalIgnoreCase))
            return RussianChoice;
        return System;
    }

    /// <summary>The language a saved choice resolves to.</summary>
    public static UiLanguage Of(string choice)
    {
        return Normalize(choice)switch
        {
            EnglishChoice=>UiLanguage.English,
            RussianChoice=>UiLanguage.Russian,
            _=>OfSystem()
        };
    }

    /// <summary>The system's UI language through the injected question.</summary>
    public static UiLanguage OfSystem()
    {
        return SystemLanguage();
    }

    /// <summary>One of the client's two languages from a UI language id, everything else English.</summary>
    public static UiLanguage OfLanguageId(ushort languageId)
    {
        // The mask keeps the low ten bits, so any id whose low bits equal 0x19 counts as Russian.
        // For example, 0x0419 and 0x0819 both give 0x19.
        return (languageId&1023)==0x19?UiLanguage.Russian:UiLanguage.English;
    }

    /// <summary>One of the client's two languages from a language tag, everything else English.</summary>
    public static UiLanguage OfName(string? tag)
    {
        // Traced: "ru" and "RU-ru" give Russian; "rus", "r" and null give English, because after
        // the two letters there must be either nothing or a '-'.
        return tag is null||tag.Length<2||!tag.StartsWith(RussianChoice,StringComparison.OrdinalIgnoreCase)
            ||tag.Length!=2&&tag[2]!='-'
            ?UiLanguage.English
            :UiLanguage.Russian;
    }

    /// <summary>
    /// Switches what the statics answer with, so the strings built afterwards follow the 
    /// choice without any continuation holding its own value.
    /// </summary>
    public static void Use(string choice)
    {
        // A System choice is resolved to the system language at this call and held, not followed
        // later.
        Use(Of(choice));
    }

    /// <summary>The same swap with a resolved language.</summary>
    public static void Use(UiLanguage language)
    {
        _language=(int)language;
    }

    /// <summary>
    /// The active language's text for an English one, the English text itself where the 
    /// table does not carry it or on English, whose table does not exist.
    /// </summary>
    public static string T(string english)
    {
        return T(english,null);
    }

    /// <summary>
    /// As <see cref="T(string)"/>, with a context that tells two texts the same in English 
    /// apart, composed into the key.
    /// </summary>
    internal static string T(string english,string? context)
    {
        // English and empty texts return before the catalogue is touched, so an English session
        // never loads it.
        if(Language==UiLanguage.English||string.IsNullOrEmpty(english))
            return english;
        // Traced: T("Open", "menu") looks up "Open [menu]". A miss records that composed key and
        // returns "Open".
        var key=context is null?english:english+" ["+context+"]";
        if(RussianCatalogue.Value.TryGetValue(key,out var translated))
            return translated;
        Missed.TryAdd(key,default);
        return english;
    }

    /// <summary>A format's English template translated as a whole, before the values fill it.</summary>
    public static string F(string englishFormat,params object?[] values)
    {
        // The template is translated before formatting, so the lookup key never contains the
        // values.
        return string.Format(CultureInfo.CurrentCulture,T(englishFormat),values);
    }

    /// <summary>
    /// A count filled into its template, the singular or plural English one where the 
    /// language is English or the table carries no three-form entry for it.
    /// </summary>
    public static string Count(long number,string englishOne,string englishMany)
    {
        if(Language==UiLanguage.English)
            return string.Format(CultureInfo.CurrentCulture,number==1?englishOne:englishMany,number);
        // The Russian entry lives under the singular text and must hold three '|'-separated forms
        // (one, few, many). A missing entry also lands here, because T then returns the English
        // singular, which has no '|'.
        var forms=T(englishOne).Split('|');
        if(forms.Length!=3)
        {
            // The singular key is recorded as missed, and the English singular or plural is used
            // in its place.
            Missed.TryAdd(englishOne,default);
            return string.Format(CultureInfo.CurrentCulture,number==1?englishOne:englishMany,number);
        }
        return string.Format(CultureInfo.CurrentCulture,forms[RussianForm(number)],number);
    }

    /// <summary>The Russian form index of a count: one, few, or many.</summary>
    internal static int RussianForm(long number)
    {
        // Traced: 1 and 21 give 0, 3 and 22 give 1, 11, 13, 5 and 0 give 2. Negative counts take
        // the form of their absolute value.
        var value=Math.Abs(number);
        var lastTwo=value%100;
        var last=value%10;
        if(last==1&&lastTwo!=11)
            return 0;
        return last is>=2 and<=4&&lastTwo is<12 or>14?1:2;
    }

    /// <summary>Clears the misses, for a check that uses the table for just its own lines.</summary>
    internal static void ForgetMisses()
    {
        // Also clears misses recorded by reads made before this call.
        Missed.Clear();
    }

    /// <summary>
    /// Every English key the Russian table carries, for the tests that police the table 
    /// without a reader trip asking for each line in turn.
    /// </summary>
    internal static IReadOnlyDictionary<string,string> Russian=>RussianCatalogue.Value;

    /// <summary>Reads and merges every Russian file, the English text each one's key.</summary>
    private static Dictionary<string,string> LoadRussian()
    {
        var catalogue=new Dictionary<string,string>(StringComparer.Ordinal);
        var assembly=typeof(Tr).Assembly;
        // Resource files are merged in ordinal name order, so when two files carry the same
        // English key, the later name's translation wins every time.
        foreach(var name in assembly.GetManifestResourceNames()
            .Where(n=>n.StartsWith(ResourcePrefix,StringComparison.Ordinal))
            .Order(StringComparer.Ordinal))
        {
            using var stream=assembly.GetManifestResourceStream(name);
            if(stream is null)
                continue;
            // A file that deserializes to null adds nothing. One that is not valid JSON throws
            // from the loader.
            foreach(var (english,translated) in JsonSerializer.Deserialize<Dictionary<string,string>>(
                stream)??new Dictionary<string,string>())
                catalogue[english]=translated;
        }
        return catalogue;
    }
}
