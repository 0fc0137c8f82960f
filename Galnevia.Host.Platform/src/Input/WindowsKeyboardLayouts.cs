/*
 * Reads Windows keyboard layouts as the characters they print. A layout is either found among the
 * session's loaded handles or loaded briefly by its KLID. Each character key's scan code is then
 * mapped to a virtual key through that layout and translated with ToUnicodeEx against six prepared
 * keyboard states. A KLID comes from the active layout's own name, from the high word of a handle,
 * or from a search of the Keyboard Layouts registry entries. All loading and unloading shares one
 * static lock, so concurrent reads cannot unload a layout another read is using.
 * WindowsLayoutDump.ToTable keeps only the first four of the six levels for the wire.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using Galnevia.Protocol.Session;
using Microsoft.Win32;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Input.KeyboardAndMouse;

namespace Galnevia.Host.Platform.Input;

/// <summary>What each of a layout's character keys produces on every character level, as Windows computes it</summary>
/// <param name="Klid">The layout's identifier, its own name in <c>Keyboard Layouts</c>.</param>
/// <param name="Language">The locale name of its language.</param>
/// <param name="Name">The layout's own name, as an operating system sets it.</param>
/// <param name="Keys">
///   Each character key with its six levels in unmodified, shift, caps, shift-and-caps,
///   control-alt and shift-control-alt order: the key's usage and every level's kind and text.
/// </param>
public sealed record WindowsLayoutDump(
    string Klid,
    string Language,
    string Name,
    System.Collections.Generic.IReadOnlyList<(byte Key, (int Kind, string Text)[] Output)> Keys)
{
    /// <returns>The layout as the <see cref="KeyboardLayoutTable"/> that names it to the host and is compared with the one each of its clients offers.</returns>
    public KeyboardLayoutTable ToTable() => KeyboardLayoutTable.Create(
        KeyboardPlatform.Windows,
        KeyboardShape.Ansi,
        Klid,
        Language,
        Name,
        Keys.Select(key => new KeyboardLayoutKey(key.Key, WireOutput(key.Output[0]), WireOutput(key.Output[1]), WireOutput(key.Output[2]), WireOutput(key.Output[3]))));

    /// <returns>A level as its output on the wire: its character, 1 for a dead key, or 0 where the layout maps no single UTF-16 unit.</returns>
    private static ushort WireOutput((int Kind, string Text) level) => level.Kind switch
    {
        WindowsLayoutReader.Char => level.Text[0],
        WindowsLayoutReader.Dead => 1,
        _ => 0,
    };
}

/// <summary>Reads a keyboard layout as what it prints, with Windows's own translation</summary>
public sealed partial class WindowsLayoutReader : IWindowsLayoutReader
{
    /// <summary>A reading's kinds: nothing, one printed character, a printed sequence, or a dead key.</summary>
    public const int None = 0, Char = 1,
                     Text = 2, Dead = 3;

    /// <summary>Where Windows keeps the layouts, under <c>HKEY_LOCAL_MACHINE</c>.</summary>
    private const string LayoutsPath = @"SYSTEM\CurrentControlSet\Control\Keyboard Layouts";

    /// <summary>A translation's request not to change a held dead key's state.</summary>
    private const uint NoStateChange = 0x4;

    /// <summary>One keyboard state per character level read.</summary>
    private const int LevelCount = 6;

    /// <summary>A keyboard state's size.</summary>
    private const int KeyboardStateSize = 256;

    /// <summary>The size of the output a reading writes, with room to spare.</summary>
    private const int OutputSize = 16;

    /// <summary>The size of a <c>KLID</c>, without its terminating null.</summary>
    private const int KlidLength = 8;

    /// <summary>A keyboard state's value for a held key.</summary>
    private const byte KeyDown = 0x80;

    /// <summary>The virtual-key codes a reading fills its states with.</summary>
    private const int VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12, VkCapital = 0x14,
                      VkLeftShift = 0xA0, VkLeftControl = 0xA2, VkRightMenu = 0xA5;

    /// <summary>Serializes the loading and unloading of layouts that are read.</summary>
    private static readonly object s_loadGate = new();

    /// <returns>The handle of the active layout.</returns>
    public static nint GetActiveLayout() => (nint)PInvoke.GetKeyboardLayout(0);

    /// <returns>Every layout the session has loaded.</returns>
    public static unsafe nint[] GetLoadedLayouts()
    {
        // keyboard-layout-list - with no buffer, `GetKeyboardLayoutList` returns the number of
        // handles it holds; with one, the number of handles that are copied.
        //   https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-getkeyboardlayoutlist
        int count = PInvoke.GetKeyboardLayoutList(0, null);
        // The first call reports no handles, so an empty array is returned rather than calling
        // again with a zero-length buffer.
        if (count == 0)
        {
            return [];
        }

        // The array is pinned so that its address can serve as the HKL buffer the second call
        // fills.
        nint[] layouts = new nint[count];
        fixed (nint* layouts_pointer = layouts)
        {
            // The second call returns how many handles it actually copied, which can be fewer than
            // the first count if layouts were unloaded in between.
            count = PInvoke.GetKeyboardLayoutList(layouts.Length, (HKL*)layouts_pointer);
        }

        // The array is trimmed to the copied count, so no zero handles are returned; for example,
        // 3 allocated and 2 copied gives layouts[..2].
        return count == layouts.Length ? layouts : layouts[..count];
    }

    /// <returns>The layout's <c>KLID</c>, its eight hexadecimal digits.</returns>
    public static string GetKlid(nint hkl)
    {
        // A zero handle throws ArgumentOutOfRangeException before any lookup, and a handle with no
        // resolvable KLID throws InvalidOperationException instead of returning null.
        ArgumentOutOfRangeException.ThrowIfZero(hkl);
        return TryGetKlid(hkl) ?? throw new InvalidOperationException($"No KLID is registered for HKL {hkl:X}.");
    }

    /// <inheritdoc/>
    public string? KlidOf(nint hkl)
    {
        // Unlike GetKlid, this never throws: a zero handle, or any exception from the lookup or
        // registry search, gives null.
        try
        {
            return hkl == 0 ? null : TryGetKlid(hkl);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <returns>The layout's <c>KLID</c>, null where it has none to be given.</returns>
    private static unsafe string? TryGetKlid(nint hkl)
    {
        // The active layout names itself.
        if (hkl == GetActiveLayout())
        {
            // The buffer has one extra character for the terminating null that
            // GetKeyboardLayoutName writes; only the eight digits are kept.
            const int klid_chars = KlidLength + 1;
            char* result = stackalloc char[klid_chars];
            if (!PInvoke.GetKeyboardLayoutName((PWSTR)result))
            {
                return null;
            }

            // The name is upper-cased so that it compares like the X-formatted KLIDs the other
            // branches produce.
            return new string(result, 0, KlidLength).ToUpperInvariant();
        }

        // Any other layout is named by the high word of its handle, its device identifier.
        uint value = unchecked((uint)hkl);
        // The cast keeps only the handle's low 32 bits. For example, 0x04090409 gives device
        // 0x0409, whose top nibble is 0, so the KLID is "00000409". 0xF0020409 gives device
        // 0xF002, so the registry is searched for Layout Id 0x002.
        uint device = value >> 16;
        return (device & 0xf000) switch
        {
            // An input method editor's handle is its own KLID.
            0xe000 => $"{value:X8}",

            // A substituted layout's low twelve bits are the "Layout Id" its registry entry records.
            0xf000 => FindKlid(device & 0xfff),

            // Otherwise the device identifier is the KLID's low word.
            _ => $"0000{device:X4}",
        };
    }

    /// <inheritdoc/>
    /// <exception cref="PlatformNotSupportedException">The host is not Windows.</exception>
    /// <exception cref="IOException">The layout's registered list could not be read.</exception>
    public IReadOnlyList<(string Klid, string? Id, string? File, bool IsSource)> Registered()
    {
        using RegistryKey? layouts = OpenLayouts();
        // With no Keyboard Layouts key, the list is empty rather than an error.
        if (layouts is null)
        {
            return [];
        }

        var registered = new List<(string Klid, string? Id, string? File, bool IsSource)>();
        // Subkeys are sorted ordinally, so the list's order does not depend on registry
        // enumeration order.
        foreach (string klid in layouts.GetSubKeyNames().Order(StringComparer.Ordinal))
        {
            using RegistryKey? key = layouts.OpenSubKey(klid);
            // A subkey that disappears or cannot be opened after enumeration is skipped.
            if (key is null)
            {
                continue;
            }

            // IsSource is true only when GalneviaId is stored as a DWORD (read as int) equal to the
            // id TryParseKlid derives from the subkey's name. A missing value, another value type,
            // or an unparsable name gives false.
            bool is_source = key.GetValue("GalneviaId") is int id &&
                             GalneviaKeyboardIds.TryParseKlid(klid, out int number, out _) &&
                             id == number;
            // Layout Id and Layout File become null when they are missing or not string values.
            registered.Add((klid, key.GetValue("Layout Id") as string, key.GetValue("Layout File") as string, is_source));
        }

        return registered.AsReadOnly();
    }

    /// <inheritdoc/>
    public unsafe WindowsLayoutDump? Read(string klid)
    {
        // `Klid` fixes its canonical eight-hexadecimal-digit contract; reject anything else before
        // it names a registered layout, a library path or a keyboard state.
        if (!IsKlid(klid))
        {
            // A malformed KLID gives null rather than an exception, as a layout that cannot be
            // read does.
            return null;
        }

        // User-selected-language - `LoadKeyboardLayout` loads the KLID language as Windows's
        // user-selected language. That language is per-thread and per-process; the translation cannot be
        // read for another language without replacing this session's language and ending with a
        // layout nobody chose.
        //   https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-loadkeyboardlayoutw#remarks
        lock (s_loadGate)
        {
            try
            {
                // A layout the session already has is read against its own `HKL`. No key is
                // pressed: `ToUnicodeEx` reads the layout's translation tables, not its state,
                // so there is no held key, caps-lock or dead key for the user's own typing to lose.
                nint[] loaded = GetLoadedLayouts();
                foreach (nint hkl in loaded)
                {
                    // The comparison ignores case, because TryGetKlid returns upper case while the
                    // caller's KLID may be lower case.
                    if (TryGetKlid(hkl) is { } candidate && candidate.Equals(klid, StringComparison.OrdinalIgnoreCase))
                    {
                        // An already-loaded layout is read in place, and the method returns
                        // without loading or unloading anything.
                        return Read(hkl, candidate);
                    }
                }

                HKL layout;
                // The string is pinned. A .NET string's buffer ends in a null character, so it can
                // be passed directly as the PCWSTR.
                fixed (char* result = klid)
                {
                    layout = PInvoke.LoadKeyboardLayout((PCWSTR)result, ACTIVATE_KEYBOARD_LAYOUT_FLAGS.KLF_NOTELLSHELL);
                }
                // A layout that Windows cannot load gives null.
                if (layout == default)
                {
                    return null;
                }

                // The reading is taken before the unload; a layout the session had before is left
                // loaded, and a reading whose layout could not be unloaded is dropped.
                WindowsLayoutDump? reading = null;
                try
                {
                    string? loaded_klid = TryGetKlid((nint)layout);
                    // The reading is kept only when the returned handle resolves to the requested
                    // KLID. Any other handle leaves the reading null but still reaches the unload
                    // below.
                    if (loaded_klid is { } actual && actual.Equals(klid, StringComparison.OrdinalIgnoreCase))
                    {
                        reading = Read((nint)layout, actual);
                    }
                }
                finally
                {
                    // The loaded array is the snapshot taken before the load, so a handle found
                    // there belonged to the session and stays loaded. Only a handle this call
                    // added is unloaded.
                    if (!loaded.Contains((nint)layout) && !PInvoke.UnloadKeyboardLayout(layout))
                    {
                        reading = null;
                    }
                }

                return reading;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                // Registry access failures from the KLID lookups become null; any other exception
                // propagates after the lock is released.
                return null;
            }
        }
    }

    /// <returns>The translation of every key on every character level, as <see cref="Read(string)"/> documents.</returns>
    /// <exception cref="Win32Exception">The locale could not be read.</exception>
    public WindowsLayoutDump Read(nint hkl) => Read(hkl, GetKlid(hkl)) is { } value
        ? value
        : throw new Win32Exception(Marshal.GetLastPInvokeError(), $"Could not read the locale for language ID {unchecked((ushort)hkl):X4}.");

    /// <returns>The translation read, or none where Windows reports no locale for it.</returns>
    private unsafe WindowsLayoutDump? Read(nint hkl, string klid)
    {
        // Each key's level is the character a press would produce on it. The index is zero-based,
        // so it is the key's level on the wire.
        string? language = KeyboardLanguage.LocaleName(unchecked((ushort)hkl));
        // With no locale for the handle's low word, null is returned; the public Read(nint) turns
        // this into a Win32Exception.
        if (language is null)
        {
            return null;
        }

        // A layout without a display name gets an empty name rather than null.
        string name = DisplayName(klid) ?? string.Empty;

        IReadOnlyList<byte> character_keys = Protocol.Session.KeyboardUsages.Character;
        // There is one entry per character usage, in the same order as KeyboardUsages.Character.
        var keys = new (byte, (int, string)[])[character_keys.Count];

        // One keyboard state per character level, taken from zeroed memory, in its own meaning:
        // unmodified, shifted, caps-locked, shift and caps-locked, control and alt, and shift,
        // control and alt. `LevelCount` of them are read.
        //   https://learn.microsoft.com/en-us/windows/win32/inputdev/virtual-key-codes
        byte* states = stackalloc byte[LevelCount * KeyboardStateSize];
        // The states are cleared explicitly so that every key not set below reads as up and
        // untoggled, whatever the stack memory held.
        new Span<byte>(states, LevelCount * KeyboardStateSize).Clear();
        for (int level = 0; level < LevelCount; level++)
        {
            byte* state = states + level * KeyboardStateSize;
            // Odd levels, 1, 3 and 5, hold shift down; both the generic and the left-specific key
            // are set, since translation may consult either.
            if ((level & 1) != 0)
            {
                *(state + VkShift) = *(state + VkLeftShift) = KeyDown;
            }
            if (level is 2 or 3)
            {
                // Caps lock is marked toggled with the state's low bit, not pressed with KeyDown,
                // as it would be after a press and release; levels 2 and 3 get it.
                state[VkCapital] = 1;
            }
            // Levels 4 and 5 hold control and alt together, with right alt standing for the alt
            // key. For example, level 5 has shift, control and alt all down and caps off.
            if (level is 4 or 5)
            {
                *(state + VkControl) = *(state + VkLeftControl) = KeyDown;
                *(state + VkMenu) = *(state + VkRightMenu) = KeyDown;
            }
        }

        // Each reading leaves the keyboard state as it found it, so a dead key's output stays
        // confined to its own key.
        char* result = stackalloc char[OutputSize];
        for (int key = 0; key < keys.Length; key++)
        {
            // key_scancode - the key's scan code is mapped to its virtual key through the layout
            // being read.
            //   https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-mapvirtualkeyexw
            byte usage = character_keys[key];
            ushort scancode = Protocol.Session.KeyboardUsages.ScanCodeOf(usage);
            // A virtual key of 0 means the layout maps no key to this scan code, so every level of
            // that key is read as None without calling ToUnicodeEx.
            uint virtual_key = PInvoke.MapVirtualKeyEx(scancode, MAP_VIRTUAL_KEY_TYPE.MAPVK_VSC_TO_VK_EX, (HKL)hkl);
            var levels = new (int Kind, string Text)[LevelCount];
            for (int level = 0; level < levels.Length; level++)
            {
                // to-unicode-contract - `NoStateChange` keeps the translation from changing the
                // keyboard state, so one reading does not carry a dead key into the next.
                //   https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-tounicodeex
                int units = virtual_key == 0 ? 0 : PInvoke.ToUnicodeEx(
                    virtual_key, scancode, states + level * KeyboardStateSize, (PWSTR)result, OutputSize, NoStateChange, (HKL)hkl);
                levels[level] = units switch
                {
                    // A dead key reports its accent; a unit that cannot travel alone is kept as text.
                    < 0 => (Dead, new string(result, 0, 1)),
                    0 => (None, string.Empty),
                    1 when IsWireCharacter(*result) => (Char, new string(result, 0, 1)),
                    _ => (Text, new string(result, 0, Math.Min(units, OutputSize))),
                };
            }
            keys[key] = (usage, levels);
        }

        // The keys are wrapped read-only, so the dump's list cannot be changed through the record.
        return new WindowsLayoutDump(klid, language, name, Array.AsReadOnly(keys));
    }

    /// <returns>Whether a single produced unit can travel as a character level: no control, bidirectional formatting, surrogate or noncharacter.</returns>
    private static bool IsWireCharacter(char value) => value is not (
        <= '\u001f' or >= '\u007f' and <= '\u009f'
        or >= '\u202a' and <= '\u202e' or >= '\u2066' and <= '\u2069'
        or >= '\ud800' and <= '\udfff'
        or >= '\ufdd0' and <= '\ufdef' or '\ufffe' or '\uffff');

    /// <returns>The <c>KLID</c> whose <c>Keyboard Layouts</c> entry names the given layout, null where there is none.</returns>
    private static string? FindKlid(uint layoutId)
    {
        using RegistryKey? layouts = OpenLayouts();
        // With no Keyboard Layouts key, there is nothing to search, and null is returned.
        if (layouts is not null)
        {
            foreach (string klid in layouts.GetSubKeyNames())
            {
                // Subkey names that are not eight hexadecimal digits are skipped, so only valid
                // KLIDs can be returned.
                if (!IsKlid(klid))
                {
                    continue;
                }

                using RegistryKey? entry = layouts.OpenSubKey(klid);
                // Layout Id is parsed as hexadecimal text. For example, "0002" matches the
                // layoutId 0x002 taken from device 0xF002.
                if (entry?.GetValue("Layout Id") is string text &&
                    uint.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint id) &&
                    id == layoutId)
                {
                    // The match is upper-cased, as every other KLID this class returns is.
                    return klid.ToUpperInvariant();
                }
            }
        }

        // No entry records this Layout Id, so the handle has no KLID to give.
        return null;
    }

    /// <returns>Whether the text is a layout's <c>KLID</c>: eight hexadecimal digits, no sign or separator.</returns>
    private static bool IsKlid(string? klid) =>
        klid is { Length: KlidLength } &&
        uint.TryParse(klid, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _);

    /// <summary>Opens the layouts' key in the 64-bit registry, null where it is missing.</summary>
    private static RegistryKey? OpenLayouts()
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // The 64-bit view is used whatever the process's bitness; null is returned when the key is
        // absent.
        return root.OpenSubKey(LayoutsPath);
    }
}
