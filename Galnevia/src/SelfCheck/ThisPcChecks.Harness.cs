/*
 * The making of a harness: one window of the program over stand-ins for everything it reaches
 * outside itself. The server and the identity service are handlers in the process, the browser
 * signs in by itself, the PC, its setup, its Start menu and its restart are recorded, the screens
 * and the devices are made up, and the logins, the SSH keys and the vault stay in the harness.
 * Every timing of this PC is short, so a check does not wait minutes for what a person would.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Settings;
using Galnevia.Client.Shell;
using Galnevia.Client.ThisPc;
using Galnevia.Client.UI;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.SelfCheck;

internal static partial class ThisPcChecks
{
    /// <summary>The row of the list with the id, or null where the list has none.</summary>
    private static DeviceRow? RowWithId(DeviceListForm list, string id)
        => list.Devices.FirstOrDefault(row => string.Equals(row.Id, id, StringComparison.Ordinal));

    private sealed partial class Harness
    {
        /// <summary>When the made-up PC booted: before anything the checks do.</summary>
        private readonly DateTimeOffset _bootTime = DateTimeOffset.UtcNow.AddHours(-1);

        private Harness(string directory, bool ownsDirectory, bool clientOnly, bool withServices, string runningPath,
            bool withSwitch, bool startInTray, Action<StandInPc>? before, string? connectOnStart, VaultOptions vault,
            WindowsPairingParts? pairing)
        {
            _ownsDirectory = ownsDirectory;
            Directory = directory;
            RunningPath = runningPath;
            System.IO.Directory.CreateDirectory(directory);

            Identity = new StandInIdentityService();
            Browser = new StandInBrowser();
            Server = new StandInServer
            {
                AuthConfig = new AuthConfigResponse("oidc", StandInIdentityService.Issuer, "galnevia",
                    ["openid", "profile", "offline_access", "core-api"], FreeLoopbackPorts(3)),
                Accepts = Identity.Issued,
            };
            SshLink = new FakeSshKeyLink();
            Launcher = new StandInLauncher();
            StartMenu = new RecordingShortcut();
            Restart = new RecordingRestart();
            Gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Logins = new MemoryLoginStore();
            Pc = new StandInPc();
            // Shaped before the program starts, so its start finds the PC as the check wants it.
            before?.Invoke(Pc);

            Services = new ThisPcServices
            {
                Service = Pc,
                Summary = Pc,
                Display = Pc,
                Launcher = Launcher,
                Switch = withSwitch ? Pc : null!,
                Executable = ThisCopy,
                SetupLockHeld = IsSetupLocked,
                ClientOnly = clientOnly,
                StartMenu = StartMenu,
                Restart = Restart,
                DeviceName = DeviceName,
                Pairing = pairing!,
                ProcessStartTime = ServiceBeganAt,
                BootTime = () => _bootTime,
                OsSupported = true,
                Timing = new ThisPcTiming
                {
                    OnlineWait = TimeSpan.FromSeconds(10),
                    OnlinePoll = TimeSpan.FromMilliseconds(100),
                    SuccessLinger = TimeSpan.FromMilliseconds(50),
                    FixGrace = TimeSpan.FromMilliseconds(300),
                    FixRetry = TimeSpan.FromMinutes(10),
                },
            };

            Shell = new ClientShell(directory, new ClientShellOptions
            {
                ShowWindows = false,
                StartInTray = startInTray,
                ConnectOnStart = connectOnStart,
                ThisPc = withServices ? Services : null,
                BuiltInServerUrl = ServerAddress,
                IdentityIssuer = StandInIdentityService.Issuer,
                Identity = new OidcAuthenticationOptions
                {
                    Browser = Browser,
                    HttpHandler = Identity,
                    SignIn = new OidcSignInOptions { Timeout = TimeSpan.FromSeconds(30) },
                },
                HttpHandler = Server,
                SelfUpdateEvery = TimeSpan.Zero,
                Screens = new FakeScreens(FormChecks.TwoScreens),
                Catalogues = new FakeCatalogues
                {
                    Playback = [MadeUpDevices.Speakers, MadeUpDevices.Headphones],
                    Recording = [MadeUpDevices.Microphone, MadeUpDevices.Headset],
                    CameraList = [MadeUpDevices.Camera, MadeUpDevices.SecondCamera],
                },
                RemoteUpdate = new RemotePcUpdateTiming
                {
                    Poll = TimeSpan.FromMilliseconds(50),
                    StartLimit = TimeSpan.FromSeconds(1),
                    BackLimit = TimeSpan.FromSeconds(1),
                },
                Logins = Logins,
                SshKeys = SshLink,
                SshKeyFolder = Path.Combine(directory, "ssh"),
                Vault = vault,
            });
        }

        /// <summary>The PC the window looks after: its service, setup summary, live status and display.</summary>
        public StandInPc Pc { get; }

        /// <summary>The Windows logins the window keeps.</summary>
        public MemoryLoginStore Logins { get; }

        /// <summary>The window's client.json, read afresh.</summary>
        public ClientSettingsStore Settings => new(Directory);
    }
}
