/*
 * The seams of the input part: the pointer probe the watcher polls, the keyboard calls the layout
 * switch makes and the layout reader it asks. PointerProbe, WindowsKeyboardWin32 and
 * WindowsLayoutReader are the Windows sides.
 */
namespace Galnevia.Host.Platform.Input;

/// <summary>Looks where the pointer is, from the thread it was made on.</summary>
public interface IPointerProbe : IDisposable
{
    /// <summary>False when the pointer could not be looked at this time.</summary>
    bool TryLook(out PointerSighting sighting);
}

/// <summary>The user32 calls behind switching keyboard layouts.</summary>
public interface IKeyboardWin32
{
    /// <summary>Loads a layout by its KLID; zero with the Win32 error when it fails.</summary>
    nint Load(string klid, out int error);

    bool Unload(nint hkl);

    /// <summary>The layouts the session has loaded.</summary>
    IReadOnlyList<nint> Loaded();

    /// <summary>The focused window and its thread; null when there is none.</summary>
    (nint Window, uint Thread)? Focus();

    /// <summary>The layout of a thread.</summary>
    nint LayoutOf(uint thread);

    /// <summary>Asks a window to change to a layout; true when the request was queued.</summary>
    bool Request(nint window, nint hkl);

    bool Exists(nint window);

    /// <summary>At most <paramref name="max"/> top-level windows of the Default and Winlogon desktops.</summary>
    IReadOnlyList<(nint Window, uint Thread)> TopLevelWindows(int max);

    string? ProcessNameOf(nint window);

    /// <summary>"Default" or "Winlogon" when the thread's desktop is one of them.</summary>
    string? InputDesktop { get; }

    long NowMs { get; }

    void Sleep(int milliseconds);
}

/// <summary>The keyboard layouts Windows has registered, and what they type.</summary>
public interface IWindowsLayoutReader
{
    /// <summary>The KLID of a loaded layout; null when it has none.</summary>
    string? KlidOf(nint hkl);

    /// <summary>Every registered layout, with its Layout Id, its file and whether it is one of Galnevia's.</summary>
    IReadOnlyList<(string Klid, string? Id, string? File, bool IsSource)> Registered();

    /// <summary>What the layout types; null when it cannot be read.</summary>
    WindowsLayoutDump? Read(string klid);

    /// <summary>The name the layout is shown by; null when it has none.</summary>
    string? DisplayName(string klid);
}
