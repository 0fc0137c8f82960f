/*
 * Creates or deletes the .lnk named FileName in a folder, which is the current user's Programs
 * folder by default. Create drives the Shell's ShellLink object through IShellLinkW to set the
 * target, working directory, localized description and icon. It then saves the link to Path
 * through IPersistFile. The COM object is released in a finally block even if a setter or the save
 * throws. Remove deletes the file and ignores IO and access errors.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.InteropServices.ComTypes;
using Galnevia.Client.Localization;

namespace Galnevia.Client.ThisPc;

/// <summary>
/// the Start menu shortcut of a per-user install: a .lnk in the user's own Programs
/// folder.
///
/// The .lnk is written by the Shell's own implementation (the ShellLink coclass over
/// IShellLinkW + IPersistFile), not by composing the shell-link binary format by
/// hand, so that it resolves in the Shell.
/// </summary>
internal sealed partial class StartMenuShortcut : IStartMenuShortcut
{
    public const string FileName = "Galnevia.lnk";

    private readonly string _folder;

    /// <summary>
    /// The folder is fixed here; Path is recombined from it on every read.
    /// </summary>
    public StartMenuShortcut(string? folder = null) =>
        _folder = folder ?? Environment.GetFolderPath(Environment.SpecialFolder.Programs);

    public string Path => System.IO.Path.Combine(_folder, FileName);

    public void Create(string target)
    {
        // A blank target is rejected before any folder is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        // The Save below writes into this folder, so it must exist first; the call does nothing
        // when it already exists.
        Directory.CreateDirectory(_folder);
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link!.SetPath(target);
            // A target with no directory part gets an empty working directory.
            link.SetWorkingDirectory(System.IO.Path.GetDirectoryName(target) ?? string.Empty);
            link.SetDescription(Tr.T("Galnevia: remote access to your PCs"));
            // Index 0 takes the first icon in the target file itself.
            link.SetIconLocation(target, 0);
            ((IPersistFile)link).Save(Path, fRemember: false);
        }
        finally
        {
            // Releases every reference the runtime wrapper holds, so the object must not be used
            // after this.
            Marshal.FinalReleaseComObject(link!);
        }
    }

    public void Remove()
    {
        // A missing folder throws DirectoryNotFoundException, an IOException, so it is ignored
        // too.
        try { File.Delete(Path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { /* already gone, or the user's shell holds it */ }
    }

    /// <summary>
    /// COM calls these methods by vtable slot, so their order must stay as declared, unused ones
    /// included. Removing or reordering one would send SetPath and the others to the wrong slot.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxChars, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxChars);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string? name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int maxChars);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string? directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int maxChars);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string? arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCommand);
        void SetShowCmd(int showCommand);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxChars, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string? iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string? relativePath, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string? file);
    }
}
