using System.Net;
using System.Net.Sockets;
using Galnevia.Client.Core;
using Galnevia.Client.Settings;
using Galnevia.Client.ThisPc;
using Galnevia.Client.UI;
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Supervision;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// "This PC": the signed-in user preparing THIS Windows PC without leaving
/// the client.
/// </summary>
internal static partial class ThisPcChecks
{
    private static void VaultRunsEverySoOften()
    {
        using Harness h = Harness.Start(withServices: false, vault: new VaultOptions
        {
            Delay = TimeSpan.FromMinutes(1),
            Every = TimeSpan.FromMilliseconds(300)
        });
        h.SignIn();
        // The login is placed on the server only after this sync has finished, so this sync cannot
        // be what brings it in.
        Await(h.Shell.SyncVaultAsync());
        h.Server.VaultSet("subject-1", VaultIds.Login(WindowsLogin.NewId()), "windows-login",
            new VaultWindowsLogin("LAB\\root", "pw-lab", "lab", DateTimeOffset.UtcNow));
        // Only a later timer-driven sync can make the count reach one. If the wait runs out, the
        // message names what was awaited.
        Pump.Until(() => h.Logins.List().Count == 1, "the timer to bring the login another PC kept", 10000);
    }

    /// <summary>
    /// Builds an OpenSSH public key line. The blob holds the key type with a 4-byte big-endian
    /// length prefix (11 is the length of "ssh-ed25519"), then 32 key bytes with their own prefix,
    /// all base64-encoded between the type and the comment.
    /// </summary>
    private static string PublicKeyLine(byte seed, string comment)
    {
        List<byte> bytes = new() { 0, 0, 0, 11 };
        bytes.AddRange("ssh-ed25519"u8.ToArray());
        bytes.AddRange([0, 0, 0, 32]);
        // Key bytes run seed, seed+1, and so on to seed+31, wrapping at the byte cast. For
        // example, seed 250 gives 250 to 255 and then 0 to 25. Different seeds give different
        // keys.
        bytes.AddRange(Enumerable.Range(0, 32).Select(i => (byte)(seed + i)));
        return "ssh-ed25519 " + Convert.ToBase64String(bytes.ToArray()) + " " + comment;
    }

    /// <summary>
    /// Set once when the class is initialized, so every check sees the same instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    private sealed partial class Harness : IDisposable
    {
        public const string ServerAddress = "http://galnevia.test:47100";
        public const string ThisDevice = "00112233445566778899aabbccddeeff";
        public const string DeviceName = "TEST-PC";
        public const string Version = "0.2.0+abc1234";
        public const string Hash = "aa11";

        /// <summary>
        /// True only when Start made the directory. Dispose deletes the directory only then, and
        /// leaves a directory the caller supplied in place.
        /// </summary>
        private readonly bool _ownsDirectory;
        /// <summary>
        /// Ticks of the moment the scripted service step began, and zero until Preparation reaches
        /// that step. It is written and read through Interlocked, so the 64-bit value is never seen
        /// half-written.
        /// </summary>
        private long _serviceBeganTicks;

        public static string InstalledPath => SetupLayout.InstalledExecutable;

        public string Directory { get; }
        public StandInServer Server { get; }
        public FakeSshKeyLink SshLink { get; }
        public StandInIdentityService Identity { get; }
        public StandInBrowser Browser { get; }
        public StandInLauncher Launcher { get; }
        public RecordingShortcut StartMenu { get; }
        public RecordingRestart Restart { get; }
        public ThisPcServices Services { get; }
        public ClientShell Shell { get; }
        public string RunningPath { get; }
        public TaskCompletionSource Gate { get; }
        public string? CodeGivenToSetup { get; private set; }
        public int ListingsBeforeOnline { get; set; }

        public static Harness Start(
            string? directory = null,
            bool clientOnly = false,
            bool withServices = true,
            string runningPath = "C:\\Users\\test\\Downloads\\Galnevia.exe",
            bool withSwitch = false,
            bool startInTray = false,
            Action<StandInPc>? before = null,
            string? connectOnStart = null,
            VaultOptions? vault = null,
            WindowsPairingParts? pairing = null)
        {
            // Ownership is decided before the next line replaces a null directory.
            bool ownsDirectory = directory == null;
            // A new GUID in "N" form for each harness keeps repeated or overlapping runs in
            // separate directories.
            directory ??= Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-" + Guid.NewGuid().ToString("N"));
            return new Harness(directory, ownsDirectory, clientOnly, withServices, runningPath, withSwitch, startInTray,
                before, connectOnStart, vault ?? new VaultOptions { Enabled = false }, pairing);
        }

        public static HostSummary ReadySummary()
        {
            return new HostSummary(HostSetupPhase.Ready, Version, InstalledPath, Hash, ThisDevice, DeviceName, ServerAddress, null, null);
        }

        public void MakePrepared()
        {
            Pc.Service = new ServiceDetails(ServiceRunState.Running, InstalledPath, 4242);
            Pc.Summary = ReadySummary();
            Pc.Live = new HostLiveStatus("Running", 5100, "Idle", DateTimeOffset.UtcNow, null, 0, DateTimeOffset.UtcNow);
            Pc.Display = new DisplayDeviceStatus(DisplayDeviceState.Working, "ROOT\\DISPLAY\\0000", 0, null);
            Server.Link(ThisDevice, DeviceName, 0);
        }

        public void SignIn()
        {
            Await(Shell.SignInAsync(new SignInRequest(ServerAddress)));
            // Sign-in counts as successful only if the device list window exists. On failure, the
            // sign-in status text is added to the message.
            Expect.True(Shell.DeviceList != null, "signed in: the device list is the window (" + Shell.SignIn.StatusText + ")");
        }

        /// <summary>
        /// Binds each listener to port 0 so the OS picks a free port. The finally block stops every
        /// listener that started, even if a later bind throws.
        /// </summary>
        private static int[] FreeLoopbackPorts(int count)
        {
            List<TcpListener> listeners = new();
            try
            {
                for (int i = 0; i < count; i++)
                {
                    TcpListener started = new(IPAddress.Loopback, 0);
                    started.Start();
                    listeners.Add(started);
                }
                // Ports are read while every listener still holds its port, so no two are equal.
                return listeners.Select(listener => ((IPEndPoint)listener.LocalEndpoint).Port).ToArray();
            }
            finally
            {
                foreach (TcpListener listener in listeners)
                {
                    listener.Stop();
                }
            }
        }

        /// <summary>
        /// If confirmation is refused, the script returns Cancelled before reporting any step.
        /// </summary>
        public StandInLauncher.Script Preparation(bool waitAtEnrollment = false, string? replacedDevice = null)
        {
            return new StandInLauncher.Script(async (request, observer, cancellationToken) =>
            {
                if (!await observer.ConfirmStartAsync(cancellationToken).ConfigureAwait(true))
                {
                    return new SetupResult(SetupExit.Cancelled, "The request was taken back.", null, null);
                }
                // The early steps are reported from a pool thread. ConfigureAwait(true) brings the
                // rest of the script back to the captured context.
                await Task.Run(() =>
                {
                    foreach (SetupStep step in new[] { SetupStep.Preflight, SetupStep.Folder, SetupStep.ServiceData, SetupStep.Display })
                    {
                        observer.OnProgress(new SetupProgress(step, SetupStepState.Running, null));
                        observer.OnProgress(new SetupProgress(step, SetupStepState.Done, step == SetupStep.Display ? "Installed SudoVDA 1.10.9" : null));
                    }
                    observer.OnProgress(new SetupProgress(SetupStep.DesktopSession, SetupStepState.Skipped, "Already allowed."));
                    observer.OnProgress(new SetupProgress(SetupStep.Enroll, SetupStepState.Running, null));
                }).ConfigureAwait(true);
                // Gate lets a check hold setup at enrollment. Dispose completes Gate, so a held
                // script does not wait forever.
                if (waitAtEnrollment)
                {
                    await Gate.Task.ConfigureAwait(true);
                }
                // The issued code is kept for checks to inspect. The server learns of the device
                // only after the code is issued.
                CodeGivenToSetup = await observer.IssueEnrollmentCodeAsync(cancellationToken).ConfigureAwait(true);
                Server.Link(ThisDevice, DeviceName, ListingsBeforeOnline);
                Pc.Display = new DisplayDeviceStatus(DisplayDeviceState.Working, "ROOT\\DISPLAY\\0000", 0, null);
                Pc.Summary = ReadySummary();
                observer.OnProgress(new SetupProgress(SetupStep.Enroll, SetupStepState.Done, null));
                observer.OnProgress(new SetupProgress(SetupStep.Service, SetupStepState.Running, null));
                // Stamped just before the service is marked running, so ServiceBeganAt never
                // reports a time later than the running state.
                Interlocked.Exchange(ref _serviceBeganTicks, DateTimeOffset.UtcNow.UtcTicks);
                Pc.Service = new ServiceDetails(ServiceRunState.Running, InstalledPath, 4242);
                Pc.Live = new HostLiveStatus("Running", 5100, "Idle", DateTimeOffset.UtcNow, null, 0, DateTimeOffset.UtcNow);
                observer.OnProgress(new SetupProgress(SetupStep.Service, SetupStepState.Done, null));
                observer.OnProgress(new SetupProgress(SetupStep.Online, SetupStepState.Running, null));
                observer.OnProgress(new SetupProgress(SetupStep.Online, SetupStepState.Done, null));
                // replacedDevice is passed through unchanged and is null by default.
                return new SetupResult(SetupExit.Completed, null, ThisDevice, replacedDevice);
            });
        }

        public void Dispose()
        {
            // Releases any script still held at enrollment before the shell shuts down. If Gate is
            // already complete, this call does nothing.
            Gate.TrySetResult();
            Shell.Shutdown();
            Shell.SetupWindow?.Dispose();
            Shell.DeviceList?.Dispose();
            Shell.SignIn.Dispose();
            if (_ownsDirectory)
            {
                TryDelete(Directory);
            }
        }

        private RunningExecutable ThisCopy()
        {
            return new RunningExecutable(Version, Hash, RunningPath);
        }

        /// <summary>
        /// The attempt number is ignored, so every attempt gets the same stamp. Before Preparation
        /// sets the stamp, the result is the minimum DateTimeOffset.
        /// </summary>
        private DateTimeOffset? ServiceBeganAt(int attempt)
        {
            return new DateTimeOffset(Interlocked.Read(ref _serviceBeganTicks), TimeSpan.Zero);
        }

        private bool IsSetupLocked(string path)
        {
            return Pc.SetupLocked;
        }

        /// <summary>
        /// Keeps tokens in memory only. Load reports NotFound until Save is called, and again after
        /// Delete.
        /// </summary>
        private sealed class MemoryTokens : ITokenStore
        {
            private OidcTokens? _tokens;

            public TokenLoadResult Load()
            {
                // Reads the field once, so the null test and the returned tokens see the same
                // value.
                OidcTokens? tokens = _tokens;
                if (tokens == null)
                {
                    return new TokenLoadResult(TokenLoadStatus.Missing, null);
                }
                return new TokenLoadResult(TokenLoadStatus.Loaded, tokens);
            }

            public void Save(OidcTokens tokens)
            {
                _tokens = tokens;
            }

            public void Delete()
            {
                _tokens = null;
            }
        }
    }
}
