/*
 * Builds the machine-backed objects the setup works with and hands them over in a SetupParts, next
 * to one-line factories for service control, the registry summary, the display probe and the
 * elevation launcher. CreateParts makes a single PayloadInstaller over the given source and shares
 * it between the Payloads slot and the cable package. That way the driver folders and the cable
 * folder are unpacked through the same source. Every factory call creates new objects and nothing
 * is kept between calls.
 */
using System;
using System.IO;
using Galnevia.Host.Service.Setup.Drivers;
using Galnevia.Host.Service.Setup.Payload;
using Galnevia.Host.Service.Windows;
using Microsoft.Win32;

namespace Galnevia.Host.Service.Setup;

/// <summary>
/// Assembles the work classes with the devices of the computer and the amounts the binary carries.
/// Lives in the adapter; the selector decides when the work starts, not what belongs to it.
/// </summary>
public static class SetupComposition
{
    /// <summary>The work classes.</summary>
    /// <param name="payloads">The amounts the binary carries.</param>
    /// <returns>The classes that stand in for the devices of the machine and the packed amounts.</returns>
    public static SetupParts CreateParts(IPayloadSource payloads)
    {
        // Without a payload source nothing could be unpacked, so null throws at once.
        ArgumentNullException.ThrowIfNull(payloads);
        // This one installer is used twice below: as Payloads and inside the cable package.
        var installer = new PayloadInstaller(payloads);
        // Two separate WindowsDeviceInstallApi instances are made, one for the display driver and
        // one for the cable. An unknown process path throws InvalidOperationException while the
        // parts are built, before any of them runs.
        return new SetupParts
        {
            DisplayProbe = new DisplayDeviceProbe(),
            DisplayDriver = new DisplayDriverInstaller(
                new MachineCertificateTrust(),
                new WindowsDeviceInstallApi()),
            Payloads = installer,
            MicrophoneCable = new VbCableInstaller(
                new WindowsDeviceInstallApi(),
                new CablePackage(installer, Path.Combine(SetupLayout.InstallDirectory, "cable")),
                new WindowsVbCableProgram(),
                new WindowsCableAudio(
                    Environment.ProcessPath
                    ?? throw new InvalidOperationException("The path of this executable is not known.")))
        };
    }

    /// <summary>The reading of the control's state, on the machine.</summary>
    /// <returns>The inspector backed by the service control manager.</returns>
    public static IServiceInspector CreateServiceInspector() => new ScmServiceRegistrar();

    /// <summary>Switching the control on and off, on the machine.</summary>
    /// <returns>The switch backed by the service control manager.</returns>
    public static IServiceSwitch CreateServiceSwitch() => new ScmServiceRegistrar();

    /// <summary>The reading of the facts the service saves for the control, on the machine.</summary>
    /// <returns>The reader of the local machine's registry.</returns>
    public static IHostSummaryReader CreateSummaryReader() => new HostSummaryStore(
        RegistryHive.LocalMachine,
        @"SOFTWARE\Galnevia\Host");

    /// <summary>The check of whether an operating system device of the driver is present, on the machine.</summary>
    /// <returns>The probe backed by the device manager.</returns>
    public static IDisplayDeviceProbe CreateDisplayProbe() => new DisplayDeviceProbe();

    /// <summary>The raising of the setup from a normal process, on the machine.</summary>
    /// <returns>The launcher that raises the prepared copy elevated over a named pipe.</returns>
    public static ISetupLauncher CreateLauncher() => new ElevatedSetupLauncher();

    /// <summary>The amounts of the packed driver folders.</summary>
    private sealed class PayloadInstaller : IPayloadInstaller
    {
        private readonly IPayloadSource _source;

        public PayloadInstaller(IPayloadSource source) => _source = source;

        /// <inheritdoc />
        public bool Has(string name) => _source.Has(name);

        /// <inheritdoc />
        public void Unpack(string name, string targetDirectory)
        {
            // The reader opened from the source is disposed when Unpack leaves, also when
            // unpacking throws.
            using var reader = _source.Open(name);
            // The payload name goes to the unpacker along with the reader and the target
            // directory.
            PayloadUnpacker.Unpack(reader, targetDirectory, name);
        }
    }

    /// <summary>The packed driver folder of the cable, for the microphone-cable class.</summary>
    private sealed class CablePackage : IVbCablePackageSource
    {
        private readonly IPayloadInstaller _payloads;

        private readonly string _directory;

        public CablePackage(IPayloadInstaller payloads, string directory)
        {
            _payloads = payloads;
            // The directory is fixed at construction; CreateParts passes the install directory
            // joined with "cable".
            _directory = directory;
        }

        /// <inheritdoc />
        public bool IsCarried => _payloads.Has("cable");

        /// <inheritdoc />
        public string Directory => _directory;

        /// <inheritdoc />
        public bool Unpack()
        {
            // When the binary does not carry the cable folder, the method returns false and leaves
            // the directory untouched. When it does, the folder named cable is unpacked into the
            // directory and true comes back.
            if (!IsCarried)
            {
                return false;
            }
            _payloads.Unpack("cable", _directory);
            return true;
        }
    }
}
