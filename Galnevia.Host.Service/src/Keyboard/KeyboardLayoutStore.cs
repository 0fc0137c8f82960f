/*
 * Where the keyboard copies live: the registry rows of Keyboard Layouts, the layout files in the
 * system folders of the two architectures, and the boot map that pairs each number with the table
 * and template it was built from. KeyboardSlots works only through IKeyboardLayoutStore; the
 * Windows store writes HKLM and System32/SysWOW64, and removes a file that is in use at the next
 * restart instead.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Galnevia.Host.Platform.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Galnevia.Host.Service.Keyboard;

/// <summary>The two builds of a layout file that 64-bit Windows loads.</summary>
public enum KbdArch
{
    /// <summary>The 64-bit file, in System32.</summary>
    X64,

    /// <summary>The 32-bit file for 32-bit programs, in SysWOW64.</summary>
    Wow64,
}

/// <summary>What became of a layout file that was to be removed.</summary>
public enum FileRemoval
{
    /// <summary>Deleted now.</summary>
    Deleted,

    /// <summary>In use: Windows deletes it at the next restart.</summary>
    AtRestart,

    /// <summary>There was no such file.</summary>
    NotFound,
}

/// <summary>The registry rows, files and boot map of the keyboard copies.</summary>
public interface IKeyboardLayoutStore
{
    /// <summary>Why this machine cannot hold keyboard copies, or null where it can.</summary>
    string? Unsupported { get; }

    /// <summary>Every row of Keyboard Layouts.</summary>
    IReadOnlyList<KeyboardLayoutKey> ReadKeys();

    /// <summary>The numbers taken, each with the table and template it was built from.</summary>
    IReadOnlyDictionary<int, string> ReadBootMap();

    /// <summary>Takes a number for a table and template.</summary>
    void AddToBootMap(int number, string pair);

    /// <summary>Writes a row of Keyboard Layouts.</summary>
    void WriteKey(string klid, string file, string layoutId, string text, int galneviaId, string galneviaTable);

    /// <summary>Deletes a row of Keyboard Layouts; a missing row is no failure.</summary>
    void DeleteKey(string klid);

    /// <summary>The bytes of a layout file, or null where there is none.</summary>
    byte[]? ReadFile(KbdArch arch, string file);

    /// <summary>Writes a layout file whole.</summary>
    void WriteFile(KbdArch arch, string file, byte[] bytes);

    /// <summary>Removes a layout file.</summary>
    FileRemoval RemoveFile(KbdArch arch, string file);

    /// <summary>The names of the layout files of Galnevia's numbers in the architecture's folder.</summary>
    IReadOnlyList<string> GalneviaFileNames(KbdArch arch);
}

/// <summary>The keyboard copies of this Windows machine.</summary>
public sealed class WindowsKeyboardLayoutStore : IKeyboardLayoutStore
{
    private const string LayoutsPath = @"SYSTEM\CurrentControlSet\Control\Keyboard Layouts";

    /// <summary>The boot map: one value per number taken, its name the number in hex.</summary>
    private const string BootMapPath = @"SOFTWARE\Galnevia\Host\KeyboardLayouts";

    /// <summary>MOVEFILE_DELAY_UNTIL_REBOOT.</summary>
    private const int DelayUntilReboot = 0x4;

    private readonly ILogger _logger;
    private readonly bool _notify;

    /// <param name="logger">Where failures go.</param>
    /// <param name="notify">Each removal is told as a warning too, so that an uninstall that collects warnings says what it took away.</param>
    public WindowsKeyboardLayoutStore(ILogger logger, bool notify = false)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _notify = notify;
    }

    /// <summary>True on 64-bit Windows, the only Windows the templates are built for.</summary>
    public static bool IsX64 => OperatingSystem.IsWindows() && RuntimeInformation.OSArchitecture == Architecture.X64;

    /// <inheritdoc />
    public string? Unsupported => IsX64 ? null : "keyboard copies need 64-bit Windows on x64";

    /// <inheritdoc />
    public IReadOnlyList<KeyboardLayoutKey> ReadKeys()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var layouts = root.OpenSubKey(LayoutsPath);
        if (layouts is null)
        {
            return [];
        }

        var keys = new List<KeyboardLayoutKey>();
        foreach (var klid in layouts.GetSubKeyNames().Order(StringComparer.Ordinal))
        {
            using var key = layouts.OpenSubKey(klid);
            if (key is null)
            {
                continue;
            }

            keys.Add(new KeyboardLayoutKey(
                klid,
                key.GetValue("Layout File") as string ?? string.Empty,
                key.GetValue("Layout Id") as string,
                key.GetValue("GalneviaId") as int?,
                key.GetValue("GalneviaTable") as string ?? string.Empty));
        }

        return keys;
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<int, string> ReadBootMap()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var map = root.OpenSubKey(BootMapPath);
        var numbers = new Dictionary<int, string>();
        if (map is null)
        {
            return numbers;
        }

        foreach (var name in map.GetValueNames())
        {
            if (int.TryParse(name, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var number)
                && map.GetValue(name) is string pair)
            {
                numbers[number] = pair;
            }
        }

        return numbers;
    }

    /// <inheritdoc />
    public void AddToBootMap(int number, string pair)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var map = root.CreateSubKey(BootMapPath, writable: true);
        map.SetValue(number.ToString("x3", CultureInfo.InvariantCulture), pair, RegistryValueKind.String);
    }

    /// <inheritdoc />
    public void WriteKey(string klid, string file, string layoutId, string text, int galneviaId, string galneviaTable)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.CreateSubKey(LayoutsPath + "\\" + klid, writable: true);
        // The file first: a row Windows reads is never without the file it names.
        key.SetValue("Layout File", file, RegistryValueKind.String);
        key.SetValue("Layout Id", layoutId, RegistryValueKind.String);
        key.SetValue("Layout Text", text, RegistryValueKind.String);
        key.SetValue("GalneviaId", galneviaId, RegistryValueKind.DWord);
        key.SetValue("GalneviaTable", galneviaTable, RegistryValueKind.String);
    }

    /// <inheritdoc />
    public void DeleteKey(string klid)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var layouts = root.OpenSubKey(LayoutsPath, writable: true);
        layouts?.DeleteSubKeyTree(klid, throwOnMissingSubKey: false);
        Told("removed the keyboard registration {0}", klid);
    }

    /// <inheritdoc />
    public byte[]? ReadFile(KbdArch arch, string file)
    {
        try
        {
            return File.ReadAllBytes(PathOf(arch, file));
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public void WriteFile(KbdArch arch, string file, byte[] bytes)
    {
        var path = PathOf(arch, file);
        // A sibling first, then the swap, so a loaded layout never sees half a file.
        var temporary = path + ".~new";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, path, overwrite: true);
    }

    /// <inheritdoc />
    public FileRemoval RemoveFile(KbdArch arch, string file)
    {
        var path = PathOf(arch, file);
        if (!File.Exists(path))
        {
            return FileRemoval.NotFound;
        }

        try
        {
            File.Delete(path);
            Told("deleted the keyboard file {0}", path);
            return FileRemoval.Deleted;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A layout that a session has loaded cannot be deleted until it is unloaded: Windows
            // deletes it at the next start instead.
            if (!MoveFileEx(path, null, DelayUntilReboot))
            {
                throw new IOException($"{path} could not be deleted ({ex.Message}) nor marked for deletion at restart " +
                    $"(error {Marshal.GetLastPInvokeError()}).", ex);
            }

            Told("marked the keyboard file {0} for deletion at the next restart", path);
            return FileRemoval.AtRestart;
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<string> GalneviaFileNames(KbdArch arch)
    {
        var folder = FolderOf(arch);
        if (!Directory.Exists(folder))
        {
            return [];
        }

        // Only names that a number in Galnevia's range gives.
        return Directory.EnumerateFiles(folder, "kbdgalnevia*.dll")
            .Select(Path.GetFileName)
            .OfType<string>()
            .Where(name => name.Length == "kbdgalnevia000.dll".Length
                && int.TryParse(name.AsSpan(11, 3), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var number)
                && number is >= GalneviaKeyboardIds.First and <= GalneviaKeyboardIds.Last
                && string.Equals(GalneviaKeyboardIds.FileName(number), name, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    private static string FolderOf(KbdArch arch) => arch switch
    {
        KbdArch.X64 => Environment.GetFolderPath(Environment.SpecialFolder.System),
        KbdArch.Wow64 => Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
        _ => throw new ArgumentOutOfRangeException(nameof(arch)),
    };

    private static string PathOf(KbdArch arch, string file)
    {
        // Only a bare file name: a row's file never names a folder.
        if (file.Length == 0 || Path.GetFileName(file) != file)
        {
            throw new ArgumentException($"'{file}' is not a file name.", nameof(file));
        }

        return Path.Combine(FolderOf(arch), file);
    }

    private void Told(string format, string subject)
    {
        if (_notify)
        {
            _logger.LogWarning("Keyboard: " + format.Replace("{0}", "{Subject}", StringComparison.Ordinal), subject);
        }
        else
        {
            _logger.LogDebug("Keyboard: " + format.Replace("{0}", "{Subject}", StringComparison.Ordinal), subject);
        }
    }

    [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool MoveFileEx(string existingFileName, string? newFileName, int flags);
}
