/*
 * Checks whether the DirectShow camera filter can be used by inspecting its COM registration under
 * HKLM\SOFTWARE\Classes in both the 64-bit and the 32-bit registry view. Each view is checked in
 * turn for an InprocServer32 key, a fully qualified path, the "Both" threading model, an existing
 * file, an entry in the video input category, and a file that only administrators can replace. The
 * two view reports are combined into one registration report. DirectShowCameraDevice uses that
 * report as its only precheck, and its lifecycle calls do nothing. The class also holds the
 * constants for the use pipe and its hello message.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Galnevia.Host.Platform.Camera;


/// <summary>
/// The DirectShow camera: a filter which programs load to read the picture.
/// It is registered in two views at once, the 64-bit and the 32-bit view of
/// the registry, and both are inspected.
/// </summary>
public static class DirectShowCamera
{
    /// <summary>The class ID of the filter.</summary>
    public static readonly Guid FilterClassId = new Guid("E62BB5EB-E6D4-414A-AA99-E33B8FA0083B");
    /// <summary>
    /// The "B" format gives the GUID in braces with hyphens, and it is uppercased to match the form
    /// the registry key names are built from.
    /// </summary>
    public static string FilterClassIdText { get; } = FilterClassId.ToString("B").ToUpperInvariant();

    public const string FileName64 = "GalneviaCameraFilter.dll";
    public const string FileName32 = "GalneviaCameraFilter32.dll";
    public const string FriendlyName = "Galnevia Camera";

    public const uint UseVersion = 1;
    public const uint UseMagic = 0x5543_5646; // "FVCU" in little-endian byte order
    public const string UsePipeName = @"\\.\pipe\GalneviaVCam.v1.Use";
    public const string UsePipeNameTest = @"\\.\pipe\GalneviaVCam.v1.Use.Test";
    /// <summary>
    /// The three rights combine into the single mask 0x0010_0082.
    /// </summary>
    public const uint UsePipeAccess =
        0x0010_0000 | // SYNCHRONIZE
        0x0000_0080 | // FILE_READ_ATTRIBUTES
        0x0000_0002;  // FILE_WRITE_DATA
    /// <summary>
    /// From the consecutive offsets, the fields are 4 bytes of magic, then 2 each of version, bits,
    /// width and height, then 4 of fourcc, which adds up to 16.
    /// </summary>
    public const uint UseHelloBytes = 16;
    public const uint UseOffMagic = 0, UseOffVersion = 4, UseOffBits = 6,
                      UseOffWidth = 8, UseOffHeight = 10, UseOffFourcc = 12;
    public const uint UseRetryMs = 1000;
    public const uint UseBusyWaitMs = 100;

    private const string ClassesPath = @"SOFTWARE\Classes";

    /// <summary>
    /// It is compared without regard to case, so "both" passes too.
    /// </summary>
    private const string RequiredThreadingModel = "Both";

    /// <summary>The Windows build number the DirectShow camera is measured against.</summary>
    public static int BelowBuild => 22621;

    /// <summary>
    /// Inspects the registration of the filter in the 64-bit and in the 32-bit
    /// view of the registry.
    /// </summary>
    public static DirectShowRegistrationReport Inspect()
    {
        using RegistryKey native = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? native64 = native.OpenSubKey(ClassesPath);
        using RegistryKey wow = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using RegistryKey? wow64 = wow.OpenSubKey(ClassesPath);
        // Each view is judged on its own, and a missing SOFTWARE\Classes key in a view reaches
        // InspectView as null and reports "not registered".
        return new DirectShowRegistrationReport(
            InspectView(native64, MediaSourceFile.Check),
            InspectView(wow64, MediaSourceFile.Check));
    }

    // CLSID_VideoInputDeviceCategory
    public static readonly Guid VideoInputCategory = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");

    /// <summary>
    /// This yields
    /// CLSID\{860BB310-5D01-11D0-BD3B-00A0C911CE86}\Instance\{E62BB5EB-E6D4-414A-AA99-E33B8FA0083B},
    /// relative to the classes key.
    /// </summary>
    private static string CategoryInstancePath => $@"CLSID\{VideoInputCategory.ToString("B").ToUpperInvariant()}"
                                                + $@"\Instance\{FilterClassIdText}";

    /// <summary>
    /// Asks what this one view says about the filter. Who may replace the file
    /// is decided by the file check, which is a parameter.
    /// </summary>
    internal static DirectShowViewReport InspectView(RegistryKey? classes, Func<string, SourceFileCheck> checkFile)
    {
        using RegistryKey? inproc = classes?.OpenSubKey($@"CLSID\{FilterClassIdText}\InprocServer32");
        // The key is null both when the classes key is missing and when the filter has no
        // InprocServer32 subkey.
        if (inproc is null)
            return new DirectShowViewReport(false, null, "not registered");

        // GetValue(null) reads the key's default value, and a value that is not a string becomes
        // null through the as cast.
        string? path = inproc.GetValue(null) as string;
        string? threading = inproc.GetValue("ThreadingModel") as string;

        // A bare name such as "GalneviaCameraFilter.dll" or a drive-relative "C:x.dll" is rejected,
        // while "C:\dir\x.dll" passes.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            return new DirectShowViewReport(false, path,
                $"the path of the filter is not a full path: '{path}'");

        if (!string.Equals(threading, RequiredThreadingModel, StringComparison.OrdinalIgnoreCase))
            return new DirectShowViewReport(false, path,
                $"the threading model is '{threading}', it has to be {RequiredThreadingModel}");

        // File.Exists also returns false when the path cannot be accessed, so such a path is
        // reported as missing.
        if (!File.Exists(path))
            return new DirectShowViewReport(false, path,
                $"the file {path} does not exist");

        using RegistryKey? instance = classes!.OpenSubKey(CategoryInstancePath);
        // The Instance entry must name this filter's class ID in its CLSID value, so an entry left
        // by another filter fails as well.
        if (instance is null || !string.Equals(
                instance.GetValue("CLSID") as string, FilterClassIdText, StringComparison.OrdinalIgnoreCase))
            return new DirectShowViewReport(false, path,
                "the filter is not in the video input category, so no program finds the camera");

        // The checks run in a fixed order and the first failure ends the method, so a report
        // carries only one reason. The filter is usable only when the file check says Protected.
        // Replaceable lists at most three writers, and any other result reports the check's
        // Problem.
        return checkFile(path) switch
        {
            { Protection: SourceFileProtection.Protected }
                => new DirectShowViewReport(true, path, $"registered at {path}"),
            { Protection: SourceFileProtection.Replaceable } r
                => new DirectShowViewReport(false, path,
                    $"registered at {path}, but ordinary accounts can replace it "
                    + $"({string.Join("; ", r.Writers.Take(3))}); programs load it, so it has to lie "
                    + "where only administrators can write"),
            { } r
                => new DirectShowViewReport(false, path,
                    $"registered at {path}, but who can replace it cannot be told: {r.Problem}"),
        };
    }
}

/// <summary>
/// Adapts the registration inspection to the virtual-camera device interface, where only Precheck
/// does real work and every other call returns 0.
/// </summary>
internal sealed class DirectShowCameraDevice : IVirtualCameraDevice
{
    /// <summary>
    /// The inspection is supplied through the internal constructor, and the public constructor uses
    /// DirectShowCamera.Inspect.
    /// </summary>
    private readonly Func<DirectShowRegistrationReport> _inspect;

    public DirectShowCameraDevice() : this(DirectShowCamera.Inspect) { }
    internal DirectShowCameraDevice(Func<DirectShowRegistrationReport> inspect) => _inspect = inspect;

    /// <summary>
    /// A filter which is not registered is not found in any program.
    /// A registration pointing at a file which does not exist is not a registration.
    /// </summary>
    public VirtualCameraStartResult? Precheck()
    {
        var report = _inspect();
        // A null result means the precheck raises no objection.
        if (report.IsUsable) return null;
        // Every failing reason, including a replaceable file, is reported under the
        // SourceNotRegistered outcome, and the view's detail is appended to the message.
        return new VirtualCameraStartResult(VirtualCameraOutcome.SourceNotRegistered, unchecked((int)0x80040154),
            "the DirectShow camera of Galnevia is not usable: " + report.Detail);
    }

    /// <summary>
    /// nothing is loaded here: the filter is a dll, which programs load.
    /// </summary>
    public int Startup() => 0;

    /// <summary>There is nothing to create, since the filter already exists.</summary>
    public int Create(string friendlyName, string sourceClassId) => 0;

    /// <summary>The start happens in the program asking for the camera, never in here.</summary>
    public int Start() => 0;

    /// <summary>Nothing was committed, and nothing is undone.</summary>
    public int Remove() => 0;

    /// <summary>Nothing was loaded, and nothing is unloaded.</summary>
    public int Shutdown() => 0;

    public void Dispose() { }
}
