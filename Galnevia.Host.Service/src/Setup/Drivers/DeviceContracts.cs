/*
 * The seams the driver setup works through: the device API (device nodes and the driver store),
 * the machine's certificate stores, the cable's setup program and audio, and the package of the
 * cable. Also the errors the device API raises and the words a device problem code is told in.
 * The Windows classes beside this file implement them; tests give their own.
 */
using System.Security.Cryptography.X509Certificates;
using Galnevia.Host.Platform.Audio.Microphone;

namespace Galnevia.Host.Service.Setup.Drivers;

/// <summary>
/// Device nodes and driver packages, as Configuration Manager, SetupAPI and Newdev give them.
/// </summary>
public interface IDeviceInstallApi
{
    /// <summary>The instance ids of the present root devices with the hardware id; empty when none.</summary>
    IReadOnlyList<string> FindDevices(string hardwareId);

    /// <summary>Creates a root device node of the class with the one hardware id and returns its instance id.</summary>
    string CreateDeviceNode(Guid classGuid, string className, string hardwareId);

    /// <summary>Binds the INF to every present device with the hardware id; true where Windows asks for a restart.</summary>
    bool InstallDriver(string hardwareId, string infPath, TimeSpan timeout);

    /// <summary>The node's state, or null where the node is gone.</summary>
    DeviceNodeStatus? GetStatus(string instanceId);

    /// <summary>The published name (oemNN.inf) of the node's driver package, or null.</summary>
    string? GetPublishedInf(string instanceId);

    /// <summary>The mark that tells this node from a later one at the same instance; null where the node is gone or of another device.</summary>
    string? GetNodeMark(string instanceId, string hardwareId);

    /// <summary>Removes the node; true where Windows needs a restart to finish.</summary>
    bool RemoveDevice(string instanceId);

    /// <summary>Deletes a published package from the driver store.</summary>
    DriverStoreRemoval DeleteDriverPackage(string publishedInf, bool force);
}

/// <summary>What became of a driver package that was to be deleted.</summary>
public enum DriverStoreRemoval
{
    /// <summary>The package was deleted.</summary>
    Removed,

    /// <summary>The driver store holds no such package.</summary>
    NotFound,

    /// <summary>Devices still use the package, so it stays.</summary>
    InUse,
}

/// <summary>A call of the device API that failed, with the Windows error it failed with.</summary>
public sealed class DeviceApiException : Exception
{
    public DeviceApiException(string function, int error, string message)
        : base(message)
    {
        Function = function;
        Error = error;
    }

    /// <summary>The function that failed.</summary>
    public string Function { get; }

    /// <summary>The Windows error (a Win32 code or a SetupAPI one such as 0xE000020B).</summary>
    public int Error { get; }
}

/// <summary>Builds the exception of a failed device API call.</summary>
internal static class DeviceApiErrors
{
    /// <summary>The failure of <paramref name="function"/> with the error it left.</summary>
    public static DeviceApiException Win32(string function, int error) => new(
        function,
        error,
        $"{function} failed: {new System.ComponentModel.Win32Exception(error).Message} (0x{error:X8})");
}

/// <summary>The <c>CM_PROB_*</c> codes that a device node reports, in words.</summary>
internal static class DeviceProblems
{
    /// <summary>What the problem code says; an unknown code is named by its number.</summary>
    public static string Describe(int problemCode) => problemCode switch
    {
        1 => "it is not configured correctly (code 1)",
        3 => "its driver may be corrupted or the system is low on memory (code 3)",
        10 => "it cannot start (code 10)",
        12 => "it cannot find enough free resources (code 12)",
        14 => "it needs a restart of Windows (code 14)",
        18 => "its drivers must be installed again (code 18)",
        19 => "its configuration in the registry is damaged (code 19)",
        21 => "Windows is removing it (code 21)",
        22 => "it is disabled (code 22)",
        24 => "it is not present or not working (code 24)",
        28 => "its drivers are not installed (code 28)",
        31 => "Windows cannot load its drivers (code 31)",
        37 => "Windows cannot initialize its driver (code 37)",
        39 => "Windows cannot load its driver, which may be corrupted or missing (code 39)",
        43 => "Windows stopped it because it reported problems (code 43)",
        45 => "it is not connected (code 45)",
        47 => "it was prepared for removal (code 47)",
        48 => "its driver is blocked from starting (code 48)",
        52 => "Windows cannot verify the signature of its driver (code 52)",
        _ => $"it reports the problem code {problemCode}",
    };
}

/// <summary>The local machine's certificate stores that Windows reads when it loads a driver.</summary>
public enum TrustStore
{
    /// <summary>The trusted root certification authorities.</summary>
    Root,

    /// <summary>The trusted publishers.</summary>
    TrustedPublisher,
}

/// <summary>A certificate's trust in the machine's stores, by thumbprint.</summary>
public interface ICertificateTrust
{
    /// <summary>Whether the store holds a certificate with the thumbprint.</summary>
    bool IsTrusted(TrustStore store, string thumbprint);

    /// <summary>Adds the certificate; false where the store held it already.</summary>
    bool Add(TrustStore store, X509Certificate2 certificate);

    /// <summary>Removes every certificate with the thumbprint; false where there was none.</summary>
    bool Remove(TrustStore store, string thumbprint);
}

/// <summary>The folder of the cable that the build carries, unpacked where the setup keeps it.</summary>
public interface IVbCablePackageSource
{
    /// <summary>Whether this build carries the cable.</summary>
    bool IsCarried { get; }

    /// <summary>Where the folder is unpacked to.</summary>
    string Directory { get; }

    /// <summary>Unpacks the folder; false where the build carries none.</summary>
    bool Unpack();
}

/// <summary>What a setup program of the cable is, judged by its checksum.</summary>
public enum VbCableSetupFile
{
    /// <summary>The one this build carries.</summary>
    OfThePackage,

    /// <summary>One that an earlier Galnevia carried.</summary>
    OfAnEarlierPackage,

    /// <summary>Any other file, or none.</summary>
    Other,
}

/// <summary>The cable's setup program and what it leaves on the machine.</summary>
public interface IVbCableProgram
{
    /// <summary>Where the setup program lies once the cable is installed.</summary>
    string InstalledSetupPath { get; }

    /// <summary>Which setup program the file is.</summary>
    VbCableSetupFile Look(string path);

    /// <summary>Runs the program and returns its exit code, or null where it was ended at the time limit.</summary>
    int? Run(string path, string arguments, TimeSpan timeout);

    /// <summary>Whether the program's folder is on the machine.</summary>
    bool HasProgramFolder();

    /// <summary>Whether the program's settings are in the registry.</summary>
    bool HasSettings();

    /// <summary>Deletes the program's folder.</summary>
    void RemoveProgramFolder();

    /// <summary>Deletes the program's settings.</summary>
    void RemoveSettings();
}

/// <summary>The sound settings around the installation of the cable.</summary>
public interface ICableAudio
{
    /// <summary>The default devices now, or null where they cannot be read.</summary>
    AudioDefaults? ReadDefaults();

    /// <summary>Settles the cable's endpoints against the defaults from before; the lines say what was done.</summary>
    IReadOnlyList<string> Settle(AudioDefaults? before, TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>How long the display driver's install may wait on Windows.</summary>
public sealed record DisplayDriverInstallOptions
{
    /// <summary>How often Windows is asked again while something is awaited.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>How long binding the driver to the device may take.</summary>
    public TimeSpan InstallTimeout { get; init; } = TimeSpan.FromSeconds(90);

    /// <summary>How long the device may take to start once its driver is bound.</summary>
    public TimeSpan StartTimeout { get; init; } = TimeSpan.FromSeconds(30);
}
