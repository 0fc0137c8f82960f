/*
 * The cable's setup program as it is on this machine: recognised by the SHA-256 of its file, run
 * with its own arguments and a time limit, and what it leaves behind (its folder under Program
 * Files and its settings key under the maker's key) looked at and taken away.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Galnevia.Host.Service.Setup.Drivers;

/// <summary>VB-CABLE's setup program on this Windows machine.</summary>
public sealed class WindowsVbCableProgram : IVbCableProgram
{
    /// <summary>The maker's folder under Program Files.</summary>
    private static string MakerFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), VbCablePackage.MakerFolderName);

    /// <summary>The program's folder.</summary>
    private static string ProgramFolder => Path.Combine(MakerFolder, VbCablePackage.ProgramFolderName);

    /// <inheritdoc />
    public string InstalledSetupPath => Path.Combine(ProgramFolder, VbCablePackage.SetupFileName);

    /// <inheritdoc />
    public VbCableSetupFile Look(string path)
    {
        string digest;
        try
        {
            using var file = File.OpenRead(path);
            digest = Convert.ToHexStringLower(SHA256.HashData(file));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return VbCableSetupFile.Other;
        }

        return string.Equals(digest, VbCablePackage.SetupSha256, StringComparison.OrdinalIgnoreCase)
            ? VbCableSetupFile.OfThePackage
            : VbCablePackage.EarlierSetupSha256.Contains(digest, StringComparer.OrdinalIgnoreCase)
                ? VbCableSetupFile.OfAnEarlierPackage
                : VbCableSetupFile.Other;
    }

    /// <inheritdoc />
    public int? Run(string path, string arguments, TimeSpan timeout)
    {
        var startInfo = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(path) ?? Environment.SystemDirectory,
        };
        foreach (var argument in arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"'{path}' could not be started.");
        if (!process.WaitForExit(timeout))
        {
            process.Kill(entireProcessTree: true);
            return null;
        }

        return process.ExitCode;
    }

    /// <inheritdoc />
    public bool HasProgramFolder() => Directory.Exists(ProgramFolder);

    /// <inheritdoc />
    public bool HasSettings()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(VbCablePackage.MakerRegistryKey + "\\" + VbCablePackage.SettingsKeyName);
        return key is not null;
    }

    /// <inheritdoc />
    public void RemoveProgramFolder()
    {
        if (Directory.Exists(ProgramFolder))
        {
            Directory.Delete(ProgramFolder, recursive: true);
        }

        // The maker's folder goes too, once nothing else of the maker is in it.
        if (Directory.Exists(MakerFolder) && !Directory.EnumerateFileSystemEntries(MakerFolder).Any())
        {
            Directory.Delete(MakerFolder);
        }
    }

    /// <inheritdoc />
    public void RemoveSettings()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using (var maker = root.OpenSubKey(VbCablePackage.MakerRegistryKey, writable: true))
        {
            maker?.DeleteSubKeyTree(VbCablePackage.SettingsKeyName, throwOnMissingSubKey: false);
        }

        using var left = root.OpenSubKey(VbCablePackage.MakerRegistryKey);
        if (left is { SubKeyCount: 0, ValueCount: 0 })
        {
            left.Dispose();
            root.DeleteSubKey(VbCablePackage.MakerRegistryKey, throwOnMissingSubKey: false);
        }
    }
}
